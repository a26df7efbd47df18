/*
 * Runs each glucose page type on its own through PageAssert. Every page in Pages must re-encode to
 * the same bytes from a decoded copy. Each entry in Rules must pass Validate or throw
 * ArgumentException, as listed. Decoding a concentration must raise a property change.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Glucose;
using MelmeTec.Types;
using Xunit;

namespace Tests
{
    /// <summary>
    /// No glucose display or sensor exists yet, so the pages are run on their own.
    /// </summary>
    public class GlucosePageTests
    {
        /// <summary>
        /// Fields get nonzero values such as 0xABC and 0x11223344, so a field lost or shifted in
        /// encoding changes the bytes and fails the round trip; the two beacon pages cover normal
        /// and constant transmission.
        /// </summary>
        public static TheoryData<DataPage> Pages => new TheoryData<DataPage>
        {
            new GlucoseBeaconPage { ChallengeValue = 7, CurrentTransmissionTime = 30, UseFixedChannelPeriod = false, BeaconChannelPeriod = Glucose.ChannelPeriod.TwoHz },
            new GlucoseBeaconPage { IsConstantTransmission = true },
            new GlucoseDataPage { Status = new Glucose.Status { LowAlert = true, RequestFurtherStatus = true }, Timestamp = new Timestamp(123456), Concentration = 0xABC, RateOfChange = Glucose.RateOfChange.Decreasing, IsRateOfChangeStable = false },
            new SensorTimeAndTermPage { ElapsedTimeSensorTerm = 0x123456, CurrentTime = new Timestamp(99) },
            new AlertsPage { ControllerID = 0x1234, AutoManualAlertsSwitch = Glucose.AutoManualAlerts.Auto, RisingRateAlertLevel = Glucose.AlertLevel.TwoMgDlMin, FallingRateAlertLevel = Glucose.AlertLevel.ThreeMgDlMin, LowGlucoseAlertLevel = 70, HighGlucoseAlertLevel = 250 },
            new HashValueValidationResponsePage { DisplayIdentifier = 0xBEEF, ResponseID = Glucose.ResponseID.CorrectTransmitterID },
            new PriorGlucoseDataPage { NumberOfPriorMeasurement = Glucose.NumberOfPriorMeasurement.ThirdPriorMeasurement, Timestamp = new Timestamp(5), Concentration = 0x0ABC, IsRateOfChangeStable = false },
            new RequestStateChangePage { RfChannelFrequency = 57, ChannelPeriod = 3, RequestedState = Glucose.RequestedState.DataExchange, HashValue = 0x11223344 },
            new CommandPage { CommandID = Glucose.CommandID.SetTime, CurrentTimestamp = new Timestamp(42) },
            new CalibrationValuePage { Timestamp = new Timestamp(43), CalibrationBG = 250 },
            new ValidateHashValuePage { DisplayIdentifier = 7, HashValue = 0xCAFEF00D },
        };

        [Theory]
        [MemberData(nameof(Pages))]
        public void PagesDecodeWhatTheyEncode(DataPage page) => PageAssert.RoundTrips(page);

        /// <summary>
        /// Each pair is a page and whether Validate should accept it. A disabled low alert with a
        /// high level of 400 and a default state-change page pass. A low level of 101, a
        /// rising-rate level cast from 5, a calibration of 601, RF channel 2 and command ID 7 all
        /// fail.
        /// </summary>
        public static TheoryData<DataPage, bool> Rules => new TheoryData<DataPage, bool>
        {
            { new AlertsPage { LowGlucoseAlertLevel = Glucose.AlertDisabled, HighGlucoseAlertLevel = 400 }, true },
            { new AlertsPage { LowGlucoseAlertLevel = 101 }, false },
            { new AlertsPage { RisingRateAlertLevel = (Glucose.AlertLevel)5 }, false },
            { new CalibrationValuePage { CalibrationBG = 601 }, false },
            { new RequestStateChangePage(), true },
            { new RequestStateChangePage { RfChannelFrequency = 2 }, false },
            { new CommandPage { CommandID = (Glucose.CommandID)7 }, false },
        };

        [Theory]
        [MemberData(nameof(Rules))]
        public void PagesValidateTheirFields(DataPage page, bool valid) => PageAssert.Validates(page, valid);

        [Fact]
        public void DecodedConcentrationIsAnnounced()
        {
            var sent = new byte[8];
            // Only Concentration is set, so the decoded buffer differs from a default page in that
            // field alone.
            new GlucoseDataPage { Concentration = 120 }.Encode(sent);
            var page = new GlucoseDataPage();

            // Assert.PropertyChanged fails unless PropertyChanged fires for Concentration while
            // Decode runs.
            Assert.PropertyChanged(page, "Concentration", () => page.Decode(sent));
        }
    }
}
