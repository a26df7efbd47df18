/*
 * Runs a fitness equipment trainer against its display over a simulated air link and checks both
 * directions. One direction is the pages the trainer broadcasts and the values the display derives
 * from them. The other is the control pages the display sends and what the trainer makes of them.
 * Most tests share one start-up through Start, which builds the trainer at 36 km/h and 200 W, lets
 * a test adjust it, then turns on both ends. The last two tests encode pages without a radio.
 */
using System;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.FitnessEquipment;
using Xunit;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;

namespace Tests
{
    public class FitnessEquipmentTests
    {
        /// <summary>A trainer at 36 km/h (10 m/s) and its display, both turned on.</summary>
        static (TrainerControlDevice, FitnessEquipmentDisplay) Start(Air air, Action<TrainerControlDevice> setup = null)
        {
            // Settings made here and in setup come before TurnOn, so the first pages already carry
            // them.
            var trainer = new TrainerControlDevice(air.SensorChannel, air.Network) { BikeSpeed = 36, InstantaneousPower = 200 };
            setup?.Invoke(trainer);
            var display = new FitnessEquipmentDisplay(air.DisplayChannel, air.Network);
            trainer.TurnOn();
            display.TurnOn();
            return (trainer, display);
        }

        [Fact]
        public void DisplayDecodesTheTrainerPages()
        {
            using var air = new Air();
            var (trainer, display) = Start(air, t =>
            {
                // Turns on the torque page at an interval of 4, which AverageTorqueTrainerTorque
                // needs; the longer 8000 wait gives it time to arrive.
                t.SpecificTrainerTorquePageInterval = 4;
                t.SpecificTrainerTorquePageEnabled = true;
                t.GeneralFeSettings.ResistanceLevel = 30;
                t.GeneralFeMetabolic.MetabolicEquivalents = 1000;
                t.GeneralFeMetabolic.Calories = 42;
                t.GeneralFeMetabolic.Capabilities.AccumulatedCalories = true;
            });

            Assert.True(Air.WaitFor(() => display.GeneralFeSettings != null && display.GeneralFeMetabolic != null
                && display.AveragePowerSpecificTrainer > 0 && display.AverageTorqueTrainerTorque > 0, 8000));
            Assert.Equal(FeType.Trainer, display.FeType);
            // 36 km/h divided by 3.6 is 10 m/s.
            Assert.Equal(10.0, display.Speed, 9);
            Assert.True(display.TotalDistanceTravelled > 0);
            Assert.Equal(30, display.GeneralFeSettings.ResistanceLevel);
            // MetabolicEquivalents of 1000 in units of 0.01 reads as 10.0.
            Assert.Equal(10.0, display.InstantaneousMets, 9);
            Assert.Equal(42, display.AccumulatedCaloriesBurned);
            Assert.Equal(200, display.AveragePowerSpecificTrainer);
            Assert.Equal(15, display.AverageTorqueTrainerTorque);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void DisplayCommandsReachTheTrainer()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            int basicResistancePages = 0;
            trainer.ControlBasicResistancePageReceived += page => basicResistancePages++;
            Assert.True(Air.WaitFor(() => display.GeneralFe != null));

            display.SendBasicResistance(new ControlBasicResistancePage { TotalResistance = 100 });
            // A raw total resistance of 100 arrives as 50 on the trainer and switches it into
            // basic resistance mode.
            Assert.True(Air.WaitFor(() => trainer.TotalResistance == 50 && trainer.TrainingMode == TrainingMode.BasicResistance));
            display.SendTargetPower(new ControlTargetPowerPage { TargetPower = 800 });
            // A raw target of 800 arrives as 200, a quarter of it, and switches the mode to target
            // power.
            Assert.True(Air.WaitFor(() => trainer.TargetPower == 200 && trainer.TrainingMode == TrainingMode.TargetPower));
            // A wind speed of 127 adds nothing to the bike's 10 m/s in the product below, and a
            // drafting factor of 100 is 1.00.
            display.SendWindResistance(new ControlWindResistancePage { WindResistanceCoefficient = 51, WindSpeed = 127, DraftingFactor = 100 });
            // 1.00 x 0.5 x 0.51 kg/m x (10 m/s)^2
            Assert.True(Air.WaitFor(() => Math.Abs(trainer.WindResistance - 25.5) < 1e-9));
            display.SendUserConfiguration(new UserConfigurationPage { UserWeight = 8000, BikeWeight = 200, WheelDiameter = 70 });
            display.SendTrackResistance(new ControlTrackResistancePage { Grade = 20500, RollingResistanceCoefficient = 80 });
            // 8000 reads as 80 kg and 200 as 10 kg. Grade 20500 reads as 5, so 20000 is level
            // ground, as the rolling resistance test also uses.
            Assert.True(Air.WaitFor(() => trainer.UserWeight == 80 && trainer.BikeWeight == 10 && Math.Abs(trainer.Grade - 5) < 1e-9));
            display.SendCalibrationRequest(new CalibrationPage());
            // The calibration request reaches the trainer, and the trainer's answer comes back to
            // the display.
            Assert.True(Air.WaitFor(() => trainer.CalibrationRequest != null && display.CalibrationResponse != null));
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 71 });
            Assert.True(Air.WaitFor(() => display.CommandStatus != null));

            // The status names the track resistance command as the last one received, with its
            // rolling coefficient of 80 in the last data byte. The user configuration, calibration
            // and request pages sent after it do not take its place.
            Assert.Equal(51, display.CommandStatus.LastReceivedCommandID);
            Assert.Equal(80, display.CommandStatus.Data[3]);
            // Sent once and acknowledged, the basic resistance page raises the trainer's event
            // only once.
            Assert.Equal(1, basicResistancePages);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void DisplayFollowsTheTrainerStateAndLap()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            Assert.True(Air.WaitFor(() => display.FeState == FeState.InUse));
            // State and lap toggle change on a running trainer. The display has to pick them up
            // both in its own state and in the trainer page it keeps.
            trainer.FeState = FeState.Finished;
            trainer.LapToggle = true;
            Assert.True(Air.WaitFor(() => display.FeState == FeState.Finished && display.LapToggle && display.SpecificTrainer?.State == FeState.Finished));
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void AveragesHoldWhileTheWheelStands()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            Assert.True(Air.WaitFor(() => display.AveragePowerSpecificTrainer == 200));
            // The wheel stops while power rises. The display's average power must stay at 200
            // rather than take in the 300.
            trainer.BikeSpeed = 0;
            trainer.InstantaneousPower = 300;
            Assert.True(Air.WaitFor(() => display.Speed == 0 && display.SpecificTrainer?.InstantaneousPower == 300));
            Assert.Equal(200, display.AveragePowerSpecificTrainer);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void RestartCountsTorqueEventsAfresh()
        {
            using var air = new Air();
            var (trainer, display) = Start(air, t =>
            {
                // A 10 cm wheel at 100 km/h turns about 88 times a second.
                t.WheelDiameter = 10;
                t.BikeSpeed = 100;
                t.SpecificTrainerTorquePageInterval = 4;
                t.SpecificTrainerTorquePageEnabled = true;
            });
            // Past one wrap of the byte counters, so the old session's total differs from the raw count.
            Assert.True(Air.WaitFor(() => display.TotalWheelTicks > 300, 8000));
            // Only the display restarts while the trainer keeps counting, so a total carried over
            // from the first session would no longer match the other counter.
            display.TurnOff();
            display.TurnOn();
            // The trainer sends its wheel ticks as the torque event count, so both totals start together.
            Assert.True(Air.WaitFor(() => display.TotalWheelTicks > 5 && display.TotalUpdateEventCountTrainerTorque == display.TotalWheelTicks, 8000));
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void RequestAnswersTheLatestCommand()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            ControlTargetPowerPage answer = null;
            display.ControlTargetPowerPageReceived += page => answer = page;
            Assert.True(Air.WaitFor(() => display.GeneralFe != null));
            // Two targets are sent in turn, each waited for, so the trainer holds the later one:
            // 1000 raw, read as 250.
            display.SendTargetPower(new ControlTargetPowerPage { TargetPower = 800 });
            Assert.True(Air.WaitFor(() => trainer.TargetPower == 200));
            display.SendTargetPower(new ControlTargetPowerPage { TargetPower = 1000 });
            Assert.True(Air.WaitFor(() => trainer.TargetPower == 250));
            // The answer to this request arrives as a target power page and must carry the latest
            // target, not the first.
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 49 });
            Assert.True(Air.WaitFor(() => answer != null));
            Assert.Equal(1000, answer.TargetPower);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void CommandStatusKeepsUnusedBytesReserved()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            Assert.True(Air.WaitFor(() => display.GeneralFe != null));
            display.SendBasicResistance(new ControlBasicResistancePage { TotalResistance = 100 });
            Assert.True(Air.WaitFor(() => trainer.TotalResistance == 50));
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 71 });
            Assert.True(Air.WaitFor(() => display.CommandStatus != null));
            // After basic resistance only the last byte carries a value, the raw 100. The three
            // bytes it does not use stay 0xFF.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 100 }, display.CommandStatus.Data);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void TrainerHandsOnTheUserConfiguration()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            UserConfigurationPage received = null;
            trainer.UserConfigurationPageReceived += page => received = page;
            Assert.True(Air.WaitFor(() => display.GeneralFe != null));
            display.SendUserConfiguration(new UserConfigurationPage { UserWeight = 8000, BikeWeight = 200, WheelDiameter = 70 });
            // The event carries the page, and the trainer keeps it with the weight in raw units of
            // 8000.
            Assert.True(Air.WaitFor(() => received != null && trainer.UserConfiguration?.UserWeight == 8000));
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void RollingResistanceUsesStandardGravity()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            Assert.True(Air.WaitFor(() => display.GeneralFe != null));
            // Grade 20000 is level, and a raw 80 reads as a coefficient of 0.004.
            display.SendTrackResistance(new ControlTrackResistancePage { Grade = 20000, RollingResistanceCoefficient = 80 });
            // 85 kg x 0.004 x 9.81 m/s^2
            Assert.True(Air.WaitFor(() => Math.Abs(trainer.RollingResistance - 3.3354) < 1e-9));
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void PreEncodeChangesGoOutInTheSamePage()
        {
            using var air = new Air();
            var (trainer, display) = Start(air);
            // The handler overrides the speed derived from BikeSpeed. A display reading of 5 shows
            // the override reached the air in the page being encoded, with 5000 raw being 5 m/s.
            trainer.PreEncode += () => trainer.GeneralFe.Speed = 5000;
            Assert.True(Air.WaitFor(() => display.Speed == 5));
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void PageEventsSeeThePageCalculations()
        {
            using var air = new Air();
            var (trainer, display) = Start(air, t =>
            {
                t.SpecificTrainerTorquePageInterval = 4;
                t.SpecificTrainerTorquePageEnabled = true;
                t.GeneralFeMetabolic.MetabolicEquivalents = 1000;
            });
            int stale = 0;
            // Each handler compares what the display has derived with the page it is handed and
            // counts mismatches. A total of zero shows each derived value was updated before its
            // event fired.
            display.GeneralFeMetabolicPageReceived += (page, key) => stale += display.InstantaneousMets == page.MetabolicEquivalents * 0.01 ? 0 : 1;
            // Casting the running total to a byte keeps its low 8 bits, which are compared with
            // the page's wrapping counter.
            display.SpecificTrainerPageReceived += (page, key) => stale += (byte)display.TotalEventCountSpecificTrainer == page.EventCount ? 0 : 1;
            display.SpecificTrainerTorquePageReceived += (page, key) => stale += (byte)display.TotalWheelTicks == page.WheelTicks ? 0 : 1;
            Assert.True(Air.WaitFor(() => display.GeneralFeMetabolic != null && display.TotalWheelTicks > 20, 8000));
            Assert.Equal(0, stale);
            display.TurnOff();
            trainer.TurnOff();
        }

        [Fact]
        public void BasicResistanceSendsItsReservedBytesAsOnes()
        {
            var sent = new byte[8];
            new ControlBasicResistancePage { TotalResistance = 100 }.Encode(sent);
            // Byte 0 is the page number 48, bytes 1 to 6 are reserved ones, and byte 7 is the raw
            // resistance.
            Assert.Equal(new byte[] { 48, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 100 }, sent);
        }

        /// <summary>
        /// Each page sets fields or flags away from their defaults, so a field encoded into the
        /// wrong bits would not decode back.
        /// </summary>
        public static TheoryData<DataPage> EquipmentPages => new TheoryData<DataPage>
        {
            new SpecificEllipticalPage { Capabilities = { StrideCount = true } },
            new SpecificStationaryBikePage { Capabilities = { PositiveVerticalDistance = true } },
            new SpecificNordicPage { Capabilities = { AccumulatedStrokes = true } },
            new SpecificTrainerPage { InstantaneousPower = 0xABC, TrainerStatus = { UserConfiguration = true }, TrainerFlags = { MinimumPowerLimit = true }, State = FeState.Finished },
            new SpecificTrainerTorquePage { WheelPeriod = 0x1234, AccumulatedTorque = 0xFEDC, State = FeState.Ready, LapToggle = true },
        };

        /// <summary>Each page decodes its flags and fields from the bits it encodes them in.</summary>
        [Theory]
        [MemberData(nameof(EquipmentPages))]
        public void EquipmentPagesDecodeWhatTheyEncode(DataPage page)
        {
            PageAssert.RoundTrips(page);
        }
    }
}
