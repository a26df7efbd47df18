/*
 * Runs the bike power profile end to end over the shared radio air. Each test builds an Air, then
 * Start turns on one kind of power sensor on its sensor channel and a BikePowerDisplay on its
 * display channel. Air.WaitFor then polls the display's calculated values until they settle on
 * what the sensor sends. Commands go the other way, from display to sensor, and the test reads
 * their effect on either side. A few tests skip the air: they feed raw bytes to a sensor's
 * HandleReceive, or encode and decode a page in memory. Each Air is disposed by the test that made
 * it.
 */
using System;
using MelmeTec.Profiles.BikePower;
using Xunit;

namespace Tests
{
    public class BikePowerTests
    {
        /// <summary>Starts the sensor and a bike power display on the shared air.</summary>
        private static BikePowerDisplay Start(Air air, BaseBikePowerSensor sensor)
        {
            var display = new BikePowerDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();
            return display;
        }

        [Fact]
        public void PowerOnlySensor_DisplayAveragesItsPower()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerOnlySensor(air.SensorChannel, air.Network));

            // The three checks only hold together once every event so far carried 283 W. For
            // example, after 4 events the total must be 4 × 283 = 1132. Until then WaitFor keeps
            // polling.
            Assert.True(Air.WaitFor(() => display.AveragePowerStandardPowerOnly == 283
                && display.TotalEventCount > 0 && display.TotalAccumulatedPower == 283 * display.TotalEventCount));
            Assert.Equal(90, display.StandardPowerOnly.InstantaneousCadence);
        }

        [Fact]
        public void PowerOnlySensor_WithoutPedalData_ReachesPageSubscribersAsNotUsed()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerOnlySensor(air.SensorChannel, air.Network));
            // This is nullable so the wait can tell "no page yet" apart from any enum value,
            // including the one expected.
            BikePower.PedalDifferentiation? seen = null;
            // The handler keeps the field of the latest page only. WaitFor reads it from the test
            // thread while pages keep arriving.
            display.StandardPowerOnlyPageReceived += (page, key) => seen = page.PedalDifferentiation;

            Assert.True(Air.WaitFor(() => seen != null));
            Assert.Equal(BikePower.PedalDifferentiation.PedalPowerNotUsed, seen);
        }

        [Fact]
        public void WheelTorqueSensor_DisplayCalculatesSpeedDistanceAndTorque()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerWheelTorqueSensor(air.SensorChannel, air.Network));

            // 15 km/h on a 2200 mm wheel at 15 Nm; distance is one circumference per wheel tick.
            Assert.True(Air.WaitFor(() => Math.Abs(display.AverageSpeedWheelTorque - 15) < 0.1
                && display.AverageTorqueStandardTorque == 15
                && Math.Abs(display.TotalDistanceWheelTorque - 2.2 * display.StandardWheelTorque.AccumulatedWheelTicks) < 1e-9));
            // The ±0.5 W window allows for rounding in the display's power. For example, an
            // average angular velocity of 11.9 gives 15 × 11.9 = 178.5, so the power must lie
            // between 178.0 and 178.5 W.
            Assert.InRange(display.AveragePowerStandardTorque, 15 * display.AverageAngularVelocityStandardTorque - 0.5, 15 * display.AverageAngularVelocityStandardTorque + 0.5);
        }

        [Fact]
        public void CrankTorqueSensor_DisplayCalculatesCadenceAndTorque()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerCrankTorqueSensor(air.SensorChannel, air.Network));

            // The interleaved power-only page carries the sensor's 283 W alongside 90 rpm at 15 Nm.
            Assert.True(Air.WaitFor(() => Math.Abs(display.AverageCadenceCrankTorque - 90) < 0.5
                && display.AverageTorqueStandardTorque == 15 && display.AveragePowerStandardPowerOnly == 283));
            // The formula gives 141.37 W. The torque-based average is held to this figure while
            // the power-only average in the same run stays at 283 W, so the display keeps the two
            // apart.
            Assert.InRange(display.AveragePowerStandardTorque, 141, 142); // 15 Nm x 90 rpm x 2pi / 60
        }

        [Fact]
        public void CtfSensor_DisplayCalculatesCadenceTorqueAndPower()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerCtfSensor(air.SensorChannel, air.Network));

            // 60 rpm at 45 Nm with slope 20 Nm/Hz: 900 torque ticks a second.
            Assert.True(Air.WaitFor(() => Math.Abs(display.CadenceCtf - 60) < 0.01 && Math.Abs(display.TorqueCtf - 45) < 0.01));
            Assert.Equal(900, display.TorqueFrequencyCtf, 2);
            // 45 × 60 × π / 30 = 282.74 W, which is torque times cadence in radians per second.
            // Assert.Equal with precision 1 rounds both sides to one decimal place before
            // comparing.
            Assert.Equal(45 * 60 * Math.PI / 30, display.PowerCtf, 1);
        }

        [Fact]
        public void CalibrationCommands_ReachPowerSensor_AndResponsesReachDisplay()
        {
            using var air = new Air();
            var sensor = new BikePowerOnlySensor(air.SensorChannel, air.Network) { AutoResponseEnabled = true };
            sensor.AutoZeroSupport.AutoZeroEnabled = true;
            // Custom parameters are answered by the application, through the sensor's event.
            sensor.RequestCustomCalibrationParameterPageReceived += request => sensor.SendCalibrationMessage(new CustomCalibrationParameterResponsePage());
            SetCustomCalibrationParameterPage setCustom = null;
            sensor.SetCustomCalibrationParameterPageReceived += page => setCustom = page;
            var display = Start(air, sensor);
            // Commands are only sent after the display has received a page from this sensor.
            Assert.True(Air.WaitFor(() => display.StandardPowerOnly != null));

            display.SendGeneralCalibrationRequest(new GeneralCalibrationRequestPage());
            // The response is null until it arrives. The ?. turns that into null, which never
            // equals 150, so WaitFor keeps polling rather than throwing.
            Assert.True(Air.WaitFor(() => display.GeneralCalibrationResponseSuccess?.CalibrationData == 150));
            // AutoZeroEnabled on the sensor makes auto zero available but leaves it Off. Only the
            // configuration page sent next switches it on.
            Assert.Equal(BikePower.AutoZeroStatus.Off, display.GeneralCalibrationResponseSuccess.AutoZeroStatus);

            display.SendAutoZeroConfiguration(new AutoZeroConfigurationPage { AutoZeroStatus = BikePower.AutoZeroStatus.On });
            // The display sees the change through a new general calibration response, whose status
            // replaces the earlier Off.
            Assert.True(Air.WaitFor(() => display.GeneralCalibrationResponseSuccess.AutoZeroStatus == BikePower.AutoZeroStatus.On));
            Assert.True(sensor.AutoZeroSupport.AutoZeroOn);

            // The request raises the sensor's RequestCustomCalibrationParameterPageReceived event.
            // Its handler, set up above, sends the response page that the display waits for.
            display.SendCustomCalibrationParameterRequest(new RequestCustomCalibrationParameterPage());
            Assert.True(Air.WaitFor(() => display.CustomCalibrationParameterResponse != null));
            display.SendSetCustomCalibrationParameterPage(new SetCustomCalibrationParameterPage());
            Assert.True(Air.WaitFor(() => setCustom != null));
        }

        [Fact]
        public void CalibrationResponse_DoesNotOutliveTheSession()
        {
            using var air = new Air();
            var display = Start(air, new BikePowerOnlySensor(air.SensorChannel, air.Network) { AutoResponseEnabled = true });
            Assert.True(Air.WaitFor(() => display.StandardPowerOnly != null));
            display.SendGeneralCalibrationRequest(new GeneralCalibrationRequestPage());
            Assert.True(Air.WaitFor(() => display.GeneralCalibrationResponseSuccess != null));

            display.TurnOff();
            display.TurnOn();
            // The wait for a fresh page shows the new session is running. Only then does the check
            // below show the old calibration response was cleared on restart.
            Assert.True(Air.WaitFor(() => display.StandardPowerOnly != null));
            Assert.Null(display.GeneralCalibrationResponseSuccess);
        }

        [Fact]
        public void MeasurementOutputPage_NotifiesItsDecodedTimestamp()
        {
            var packet = new byte[8];
            new MeasurementOutputPage { Timestamp = 1024 }.Encode(packet);
            var page = new MeasurementOutputPage();

            // Assert.PropertyChanged fails unless Decode raises PropertyChanged for "Timestamp" on
            // this page.
            Assert.PropertyChanged(page, "Timestamp", () => page.Decode(packet));
        }

        [Fact]
        public void CrankParameters_SetByDisplay_AreServedBackOnRequest()
        {
            using var air = new Air();
            var sensor = new BikePowerCrankTorqueSensor(air.SensorChannel, air.Network);
            var display = Start(air, sensor);
            Assert.True(Air.WaitFor(() => display.StandardCrankTorque != null));

            display.SendSetCrankParameter(new GetSetCrankParametersPage { CrankLengthValue = 130 });
            // The raw value 130 arrives at the sensor as 175 mm: 110 mm plus half a millimetre per
            // unit, so 110 + 130 × 0.5 = 175.
            Assert.True(Air.WaitFor(() => sensor.CrankLength == 175));
            display.SendGetCrankParametersRequest();
            Assert.True(Air.WaitFor(() => display.GetSetCrankParameters?.CrankLengthValue == 130));
            // A length set by the display comes back marked Manual, with the raw value 130
            // unchanged.
            Assert.Equal(BikePower.CrankLengthStatus.Manual, display.GetSetCrankParameters.Status.CrankLengthStatus);
        }

        [Fact]
        public void CtfCommands_ReachSensor_AndAreAcknowledged()
        {
            using var air = new Air();
            var sensor = new BikePowerCtfSensor(air.SensorChannel, air.Network);
            var display = Start(air, sensor);
            // Offset is changed after TurnOn. The display learns it only through the calibration
            // response it requests next.
            sensor.Offset = 500;
            Assert.True(Air.WaitFor(() => display.CrankTorqueFrequency != null));

            display.SendGeneralCalibrationRequest(new GeneralCalibrationRequestPage());
            Assert.True(Air.WaitFor(() => display.Offset == 500));

            // 255 tenths of Nm/Hz: the sensor keeps 25.5 and broadcasts it back as 255.
            display.SendCtfCalibrationSlopeRequest(new CtfCalibrationSlopeRequestPage { Slope = 255 });
            Assert.True(Air.WaitFor(() => display.CtfCalibrationAcknowledgementResponse?.CtfAckedMessage == BikePower.CtfAckID.Slope));
            // The sensor stores the slope in Nm/Hz, 255 / 10 = 25.5, while the page below keeps
            // the raw tenths.
            Assert.Equal(25.5, sensor.Slope);
            Assert.True(Air.WaitFor(() => display.CrankTorqueFrequency.Slope == 255));

            display.SendCtfCalibrationSerialNumberRequest(new CtfCalibrationSerialNumberRequestPage { SerialNumber = 1234 });
            Assert.True(Air.WaitFor(() => display.CtfCalibrationAcknowledgementResponse.CtfAckedMessage == BikePower.CtfAckID.SerialNumber));
            Assert.Equal(1234, sensor.SerialNumber);
        }

        [Theory]
        [InlineData(0xFE, BikePower.CrankLengthStatus.Auto)]
        [InlineData(0xFF, BikePower.CrankLengthStatus.Invalid)]
        public void CrankSensor_KeepsItsLengthForAutoAndInvalidMarkers(byte value, BikePower.CrankLengthStatus status)
        {
            using var air = new Air();
            var sensor = new BikePowerCrankTorqueSensor(air.SensorChannel, air.Network);
            var packet = new byte[8];
            new GetSetCrankParametersPage { CrankLengthValue = value }.Encode(packet);

            // The packet goes straight to the sensor, without the air. Neither marker is a length,
            // so the sensor keeps 170 and takes only the status.
            sensor.HandleReceive(packet);

            Assert.Equal(170, sensor.CrankLength);
            Assert.Equal(status, sensor.CrankParameters.Status.CrankLengthStatus);
        }

        [Fact]
        public void CrankSensor_ReportsGetSetPageWithUnsupportedSubpage()
        {
            using var air = new Air();
            var sensor = new BikePowerCrankTorqueSensor(air.SensorChannel, air.Network);
            GetSetParametersPage received = null;
            sensor.GetSetParametersPageReceived += page => received = page;

            // These are raw bytes: page number 0x02, subpage 7 (not a crank parameter subpage),
            // and the rest 0xFF.
            sensor.HandleReceive(new byte[] { 0x02, 0x07, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

            // The byte? cast lets a missing event (received still null) fail the comparison
            // instead of throwing.
            Assert.Equal((byte?)7, received?.SubpageNumber);
        }
    }
}
