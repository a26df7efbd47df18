/*
 * Runs each pressure sensor array page type on its own through PageAssert, as the glucose tests
 * do: round trips for the pages in Pages and Validate outcomes for Rules. Two further checks cover
 * the beacon page. Decoding a normal beacon after a constant one must clear
 * IsConstantTransmission, and beacon periods must map to the expected channel counts.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.PressureSensorArray;
using MelmeTec.Types;
using Xunit;
using static MelmeTec.Profiles.PressureSensorArray.PressureSensorArray;

namespace Tests
{
    /// <summary>
    /// No pressure sensor array display or sensor exists yet, so the pages are run on their own.
    /// </summary>
    public class PressureSensorArrayPageTests
    {
        /// <summary>
        /// The data page sets Status, PressureProfile, StatusDetail and ErrorDetail with nested
        /// object initializers, which assign into the instances the page already holds rather than
        /// replacing them; a null member there would throw.
        /// </summary>
        public static TheoryData<DataPage> Pages => new TheoryData<DataPage>
        {
            new PressureSensorArrayBeaconPage { ChallengeValue = 9, CurrentTransmissionTime = 20, UseFixedChannelPeriod = false, BeaconChannelPeriod = ChannelPeriod.OneHz },
            new PressureSensorArrayBeaconPage { IsConstantTransmission = true },
            new PressureSensorArrayDataPage
            {
                Status = { SensorExpired = true, SensorOrientation = Orientation.RightArray, RequestFurtherError = true },
                PressureProfile = { Position03 = PressureProfileLevel.Alert, Position06 = PressureProfileLevel.AlertAndDecreasing, Position10 = PressureProfileLevel.High },
            },
            new CurrentAndTermTimePage { ElapsedTimeSinceSensorTermStart = 300, CurrentTimestamp = new Timestamp(77) },
            new StatusAndErrorDataPage { NumberOfSensors = 12, SensorTermLength = 90, StatusDetail = { TimeToSensorExpiry = TimeToExpiry.LessThan1Week }, ErrorDetail = { RecoverableError = true, ManufacturerErrorCode = 5 } },
            new HashValueValidationResponsePage { DisplayIdentifier = 3, ResponseID = ResponseID.CorrectTransmitterID },
            new RequestStateChangePage { RfChannelFrequency = 66, ChannelPeriod = 2, RequestedState = RequestedState.DataExchange, HashValue = 0x55667788 },
            new InitializationCommandPage { CommandID = CommandID.SetTime, CurrentTimestamp = new Timestamp(78) },
            new ValidateHashValuePage { DisplayIdentifier = 4, HashValue = 0x01020304 },
        };

        [Theory]
        [MemberData(nameof(Pages))]
        public void PagesDecodeWhatTheyEncode(DataPage page) => PageAssert.RoundTrips(page);

        /// <summary>
        /// A default state-change page passes, while RF channel 81, channel period 9 and a
        /// ResponseID cast from 2 are each refused with an ArgumentException.
        /// </summary>
        public static TheoryData<DataPage, bool> Rules => new TheoryData<DataPage, bool>
        {
            { new RequestStateChangePage(), true },
            { new RequestStateChangePage { RfChannelFrequency = 81 }, false },
            { new RequestStateChangePage { ChannelPeriod = 9 }, false },
            { new HashValueValidationResponsePage { ResponseID = (ResponseID)2 }, false },
        };

        [Theory]
        [MemberData(nameof(Rules))]
        public void PagesValidateTheirFields(DataPage page, bool valid) => PageAssert.Validates(page, valid);

        [Fact]
        public void NormalBeaconEndsConstantTransmission()
        {
            var constant = new byte[8];
            new PressureSensorArrayBeaconPage { IsConstantTransmission = true }.Encode(constant);
            var normal = new byte[8];
            new PressureSensorArrayBeaconPage().Encode(normal);
            var page = new PressureSensorArrayBeaconPage();

            // Both buffers are decoded into the same page object, constant first and normal
            // second, so the check proves the later page clears the flag and does not only set it.
            page.Decode(constant);
            page.Decode(normal);

            Assert.False(page.IsConstantTransmission);
        }

        /// <summary>
        /// 0.5 Hz would be 65536 counts, one more than the channel period holds.
        /// </summary>
        [Theory]
        [InlineData(ChannelPeriod.HalfHz, 65535)]
        [InlineData(ChannelPeriod.EightHz, 4096)]
        public void BeaconPeriodsBecomeChannelCounts(ChannelPeriod period, int counts)
        {
            // 4096 at 8 Hz and 65536 at 0.5 Hz both fit counts = 32768 / Hz, and the half-hertz
            // case is held at 65535.
            Assert.Equal(counts, PressureSensorArrayBeaconPage.ChannelPeriodToCounts(period));
        }
    }
}
