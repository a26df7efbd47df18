/*
 * Simulates an FE-C bike trainer on an ANT master channel. On each transmit event it passes an
 * event simulator the wheel-event interval for the current speed and wheel size. It folds the
 * resulting ticks, time and distance into the general and trainer-specific pages, then either lets
 * the page sender continue an acknowledged sequence or broadcasts the next scheduled page.
 * Received basic-resistance and target-power pages store scaled targets. Wind, track and, in
 * simulation mode, user configuration pages feed a force model of gravity, rolling and air
 * resistance. Each control handler clears the other modes' targets. The user configuration page's
 * eight-byte layout is defined here too.
 */
using System;

using ANT_Managed_Library;
using MelmeTec;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
// ReSharper disable InconsistentNaming

namespace MelmeTec.Profiles.FitnessEquipment
{
    /// <summary>
    /// Represents an Fitness Equipment (FE) Trainer
    /// </summary>
    [System.ComponentModel.DisplayName("Bike Trainer (FE-C)")]
    [ProfileInformation(Version = "4.0 M.001", Icon = "FitnessEquipmentContolIcon132.png")]
    public class TrainerControlDevice : BaseFeControlDevice
    {
        #region default control parameters
        /// <summary>
        /// Fallbacks substituted when a received page carries its all-ones invalid marker. Units
        /// match the scaled properties (kg, %, kg/m, km/h, cm), and the drafting default of 1
        /// applies the full wind force.
        /// </summary>
        private const double DefaultUserWeight = 75;
        private const double DefaultBikeWeight = 10;
        private const double DefaultGrade = 0.0;
        private const double DefaultRollingResistanceCoefficient = 0.004;
        private const double DefaultWindResistanceCoefficient = 0.51;
        private const double DefaultWindSpeed = 0.0;
        private const double DefaultDraftingFactor = 1;
        private const double DefaultWheelDiameter = 70;
        #endregion


        #region private simulator variables
        /// <summary>
        /// Running count of simulated wheel events. Byte arithmetic wraps it from 255 back to 0,
        /// and it is copied into both EventCount and WheelTicks of the torque page.
        /// </summary>
        private byte wheelTicks;
        /// <summary>
        /// Accumulated wheel-event time in 1/2048 s units; the ushort wraps after 65536 units,
        /// which is every 32 s.
        /// </summary>
        private ushort wheelPeriod;
        /// <summary>
        /// Percent resistance from the last basic resistance page, or 0 once another control mode
        /// takes over.
        /// </summary>
        private double totalResistance;
        private double targetPower;
        private double rollingResistanceCoefficient;
        private double grade;
        private double rollingResistance;
        private double gravitationalResistance;
        private double windResistanceCoefficient;
        private double windSpeed;
        private double draftingFactor;
        private double windResistance;
        /// <summary>
        /// Sum of the three modelled forces in newtons. It is computed by
        /// UpdateResistanceCalculations and cleared by the basic-resistance and target-power
        /// handlers.
        /// </summary>
        private double simulatedResistance;
        private double gearRatio;
        /// <summary>
        /// Metres travelled since construction, kept as a double so sub-metre steps build up; only
        /// its integer part is copied to the general page.
        /// </summary>
        private double distanceTraveled;
        private double elapsedTime;
        private bool specificTrainerPageEnabled;
        private bool specificTrainerTorquePageEnabled;
        #endregion

        #region public member variables and accessors

        /// <summary>
        /// This internal simulator engine is used to simulate trainer events
        /// </summary>
        internal readonly EventSimulatorEngine trainerSimulatorEngine;

        /// <summary>
        /// Reported as the trainer page's instantaneous power, and added into its accumulated power
        /// once per simulated wheel event.
        /// </summary>
        [System.ComponentModel.Category("Device Simulation Configuration")]
        [System.ComponentModel.DisplayName("Instantaneous Power (W)")] 
        public ushort InstantaneousPower
        {
            get { return instantaneousPower; }
            set { Set(ref instantaneousPower, value, "InstantaneousPower"); }
        }

        /// <summary>
        /// Wheel size in cm that, together with BikeSpeed, sets the simulated time between wheel
        /// events. A received user configuration page overwrites it.
        /// </summary>
        [System.ComponentModel.DisplayName("Wheel Diameter (cm)")]
        [System.ComponentModel.Category("Device Simulation Configuration")] 
        public double WheelDiameter
        {
            get { return wheelDiameter; }
            set { Set(ref wheelDiameter, value, "WheelDiameter"); }
        }

        /// <summary>
        /// Copied to the trainer page on every transmit event.
        /// </summary>
        [System.ComponentModel.Category("Device Simulation Configuration")] 
        [System.ComponentModel.DisplayName("Cadence (rpm)")] 
        public byte Cadence
        {
            get { return cadence; }
            set { Set(ref cadence, value, "Cadence"); }
        }

        [System.ComponentModel.DisplayName("Bike Speed (km/h)")] 
        [System.ComponentModel.Category("Device Simulation Configuration")] 
        public double BikeSpeed
        {
            get { return bikeSpeed; }
            set 
            {
                // Speeds above 204.7 km/h are rejected with an ArgumentException. At that limit
                // the general page speed works out to 56861 mm/s, which still fits its ushort.
                if (value > 204.7)
                    throw (new ArgumentException());

                Set(ref bikeSpeed, value, "BikeSpeed");
            }
        }

        /// <summary>
        /// Torque in Nm, reported through the torque page's accumulated torque.
        /// </summary>
        [System.ComponentModel.DisplayName("Wheel Torque (Nm)")] 
        [System.ComponentModel.Category("Device Simulation Configuration")] 
        public double WheelTorque
        {
            get { return wheelTorque; }
            set { Set(ref wheelTorque, value, "WheelTorque"); }
        }

        /// <summary>
        /// Created in the constructor and refreshed on every transmit event, whether or not the
        /// scheduler is currently sending it.
        /// </summary>
        [System.ComponentModel.Category("Data Pages")] 
        [System.ComponentModel.DisplayName("Trainer Specific")] 
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObjectAttribute()]
        public SpecificTrainerPage SpecificTrainer { get; private set; }

        [System.ComponentModel.DisplayName("Torque Trainer Specific")] 
        [System.ComponentModel.Category("Data Pages")] 
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObjectAttribute()]
        public SpecificTrainerTorquePage SpecificTrainerTorque { get; private set; }

        /// <summary>
        /// Percent. The basic-resistance handler sets it from raw 0.5 % steps, and the other
        /// control handlers reset it to 0.
        /// </summary>
        [System.ComponentModel.Category("Trainer Operation")] 
        [System.ComponentModel.DisplayName("Total Resistance (%)")] 
        public double TotalResistance
        {
            get { return totalResistance; }
            set { Set(ref totalResistance, value, "TotalResistance"); }
        }

        /// <summary>
        /// Watts. It is set from the target power page and reset to 0 by the other control
        /// handlers.
        /// </summary>
        [System.ComponentModel.DisplayName("Target Power (W)")] 
        [System.ComponentModel.Category("Trainer Operation")] 
        public double TargetPower
        {
            get { return targetPower; }
            set { Set(ref targetPower, value, "TargetPower"); }
        }

        [System.ComponentModel.Category("Trainer Operation")] 
        [System.ComponentModel.DisplayName("Calculated Resistance (Simulation Mode)")] 
        public double SimulatedResistance
        {
            get { return simulatedResistance; }
            set { Set(ref simulatedResistance, value, "SimulatedResistance"); }
        }

        [System.ComponentModel.DisplayName("Rolling Resistance Coefficient")] 
        [System.ComponentModel.Category("Trainer Simulation (Track)")] 
        public double RollingResistanceCoefficient
        {
            get { return rollingResistanceCoefficient; }
            set { Set(ref rollingResistanceCoefficient, value, "RollingResistanceCoefficient"); }
        }

        /// <summary>
        /// Percent slope used for the gravitational force; a 5 % grade with 85 kg gives about 41.7
        /// N.
        /// </summary>
        [System.ComponentModel.DisplayName("Grade (%)")]
        [System.ComponentModel.Category("Trainer Simulation (Track)")] 
        public double Grade
        {
            get { return grade; }
            set { Set(ref grade, value, "Grade"); }
        }

        [System.ComponentModel.Category("Trainer Simulation (Track)")] 
        [System.ComponentModel.DisplayName("Gravitational Resistance (N)")] 
        public double GravitationalResistance
        {
            get { return gravitationalResistance; }
            set { Set(ref gravitationalResistance, value, "GravitationalResistance"); }
        }

        [System.ComponentModel.DisplayName("Rolling Resistance (N)")] 
        [System.ComponentModel.Category("Trainer Simulation (Track)")] 
        public double RollingResistance
        {
            get { return rollingResistance; }
            set { Set(ref rollingResistance, value, "RollingResistance"); }
        }

        [System.ComponentModel.DisplayName("Wind Resistance Coefficient (kg/m)")] 
        [System.ComponentModel.Category("Trainer Simulation (Wind)")] 
        public double WindResistanceCoefficient
        {
            get { return windResistanceCoefficient; }
            set { Set(ref windResistanceCoefficient, value, "WindResistanceCoefficient"); }
        }

        /// <summary>
        /// Added to BikeSpeed before the air-speed term is squared, so positive values raise the
        /// wind force and negative values lower it.
        /// </summary>
        [System.ComponentModel.DisplayName("Wind Speed (km/hr)")] 
        [System.ComponentModel.Category("Trainer Simulation (Wind)")] 
        public double WindSpeed
        {
            get { return windSpeed; }
            set { Set(ref windSpeed, value, "WindSpeed"); }
        }

        /// <summary>
        /// Multiplies the whole wind force: 1 applies it in full and 0 removes it.
        /// </summary>
        [System.ComponentModel.Category("Trainer Simulation (Wind)")] 
        [System.ComponentModel.DisplayName("Drafting Factor")] 
        public double DraftingFactor
        {
            get { return draftingFactor; }
            set { Set(ref draftingFactor, value, "DraftingFactor"); }
        }

        [System.ComponentModel.DisplayName("Wind Resistance (N)")] 
        [System.ComponentModel.Category("Trainer Simulation (Wind)")] 
        public double WindResistance
        {
            get { return windResistance; }
            set { Set(ref windResistance, value, "WindResistance"); }
        }

        /// <summary>
        /// Summed with UserWeight to give the mass used in both the gravitational and the rolling
        /// force.
        /// </summary>
        [System.ComponentModel.DisplayName("Bike Weight (kg)")] 
        [System.ComponentModel.Category("User Configuration")] 
        public double BikeWeight
        {
            get { return bikeWeight; }
            set { Set(ref bikeWeight, value, "BikeWeight"); }
        }

        [System.ComponentModel.Category("User Configuration")] 
        [System.ComponentModel.DisplayName("User Weight (kg)")] 
        public double UserWeight
        {
            get { return userWeight; }
            set { Set(ref userWeight, value, "UserWeight"); }
        }

        [System.ComponentModel.DisplayName("Gear Ratio")] 
        [System.ComponentModel.Category("User Configuration")] 
        public double GearRatio
        {
            get { return gearRatio; }
            set { Set(ref gearRatio, value, "GearRatio"); }
        }

        [System.ComponentModel.Category("Transmission Pattern")] 
        [System.ComponentModel.DisplayName("Specific Trainer Data Page Enabled")] 
        public bool SpecificTrainerPageEnabled
        {
            get { return specificTrainerPageEnabled; }
            set
            {
                // The field is written before it is tested, so the branch and AddSupplementaryPage
                // act on the new value.
                Set(ref specificTrainerPageEnabled, value, "SpecificTrainerPageEnabled");
                if (specificTrainerPageEnabled)
                {
                    txScheduler.AddSupplementaryPage(SpecificTrainer, SpecificTrainerPageInterval);
                }
                else
                {
                    txScheduler.RemoveSupplementaryPage(SpecificTrainer);
                }
            }
        }

        [System.ComponentModel.DisplayName("Specific Trainer Page Interval")] 
        [System.ComponentModel.Category("Transmission Pattern")] 
        public byte SpecificTrainerPageInterval
        {
            get { return specificTrainerPageInterval; }
            set
            {
                // The page is removed and then added back only if enabled, so it is registered
                // again with the new interval; a disabled page stays out of the schedule.
                Set(ref specificTrainerPageInterval, value, "SpecificTrainerPageInterval");
                txScheduler.RemoveSupplementaryPage(SpecificTrainer);
                if (specificTrainerPageEnabled)
                    txScheduler.AddSupplementaryPage(SpecificTrainer, SpecificTrainerPageInterval);
            }
        }

        [System.ComponentModel.DisplayName("Specific Trainer Torque Data Page Enabled")] 
        [System.ComponentModel.Category("Transmission Pattern")] 
        public bool SpecificTrainerTorquePageEnabled
        {
            get { return specificTrainerTorquePageEnabled; }
            set
            {
                Set(ref specificTrainerTorquePageEnabled, value, "SpecificTrainerTorquePageEnabled");
                if (specificTrainerTorquePageEnabled)
                {
                    txScheduler.AddSupplementaryPage(SpecificTrainerTorque, SpecificTrainerTorquePageInterval);
                }
                else
                {
                    txScheduler.RemoveSupplementaryPage(SpecificTrainerTorque);
                }
            }
        }

        [System.ComponentModel.DisplayName("Specific Trainer Torque Page Interval")] 
        [System.ComponentModel.Category("Transmission Pattern")] 
        public byte SpecificTrainerTorquePageInterval
        {
            get { return specificTrainerTorquePageInterval; }
            set
            {
                // Same remove-then-add step as for the trainer page, applied here to the torque
                // page.
                Set(ref specificTrainerTorquePageInterval, value, "SpecificTrainerTorquePageInterval");
                txScheduler.RemoveSupplementaryPage(SpecificTrainerTorque);
                if (specificTrainerTorquePageEnabled)
                    txScheduler.AddSupplementaryPage(SpecificTrainerTorque, SpecificTrainerTorquePageInterval);
            }
        }
        #endregion

        #region private member variables

        /// <summary>
        /// Starting simulation values; the wheel diameter and both weights equal the Default
        /// constants used as fallbacks.
        /// </summary>
        private ushort instantaneousPower = 283;
        private double wheelDiameter = 70;

        private double wheelTorque = 15;
        private double bikeSpeed = 30;
        private byte cadence = 90;
        private double userWeight = 75;
        private double bikeWeight = 10;
        private byte specificTrainerPageInterval = 2;
        private byte specificTrainerTorquePageInterval = 2;
        #endregion

        /// <summary>
        /// Construct a new FitnessEquipment Trainer with default settings
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="network"></param>
        public TrainerControlDevice(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // Both pages must exist before the scheduler call and the Enabled setters below, which
            // pass them to txScheduler.
            SpecificTrainer = new SpecificTrainerPage();
            SpecificTrainerTorque = new SpecificTrainerTorquePage();

            txScheduler.AddSupplementaryPage(SpecificTrainer, SpecificTrainerPageInterval);
            SpecificTrainerPageEnabled = true;
            SpecificTrainerTorquePageEnabled = false;

            // FeType is copied into the general page's equipment type on every transmit event.
            FeType = FeType.Trainer;
            LapToggle = false;

            // The default calibration response reports neither zero-offset nor spin-down
            // calibration. It fills temperature, zero offset and spin-down time with all-ones
            // values.
            CalibrationResponse.CalibrationRequestResponse.ZeroOffsetCalibration = false;
            CalibrationResponse.CalibrationRequestResponse.SpindownCalibration = false;
            CalibrationResponse.Temperature = 0xFF;
            CalibrationResponse.ZeroOffset = 0xFFFF;
            CalibrationResponse.SpindownTime = 0xFFFF;

            // Created here, but started only by TurnOn and stopped by TurnOff; HandleTransmit
            // queries it on every event.
            trainerSimulatorEngine = new EventSimulatorEngine();
        }

        /// <summary>
        /// Start normal operation of this <see cref="TrainerControlDevice"/>
        /// </summary>
        public override void TurnOn()
        {
            // Base start-up runs first, then pending page sends are cancelled, and the simulator
            // is started last.
            base.TurnOn();

            pageSender.CancelPendingSends();

            trainerSimulatorEngine.Start();
        }

        /// <summary>
        /// Stop normal operation of this <see cref="TrainerControlDevice"/>
        /// </summary>
        public override void TurnOff()
        {
            // The base shutdown runs before the simulator is stopped.
            base.TurnOff();

            trainerSimulatorEngine.Stop();
        }

        internal override void HandlePage(UserConfigurationPage receivedPage)
        {
            // The raw page is kept as received, while the properties below hold scaled values.
            UserConfiguration = receivedPage;
            WheelDiameter = receivedPage.WheelDiameter;
            // Raw resolutions are 0.05 kg, 0.01 kg and 0.03. For example, raw 200 gives a 10 kg
            // bike, raw 7500 a 75 kg rider and raw 100 a gear ratio of 3.0.
            BikeWeight = receivedPage.BikeWeight * 0.05;
            UserWeight = receivedPage.UserWeight * 0.01;
            GearRatio = receivedPage.GearRatio * 0.03;

            // Logged before the invalid-marker checks, so an invalid field shows its scaled raw
            // value here, such as 655.35 kg for a user weight of 0xFFFF.
            LogEvent(string.Format("Received User Configuration page:\n User Weight: {0}kg\n Bike Weight: {1}kg\n Wheel Diameter: {2}cm\n Gear Ratio: {3}", UserWeight, BikeWeight, WheelDiameter, GearRatio));
            
            // Each invalid marker is the field's all-ones value: 0xFF for the byte diameter, 0xFFF
            // for the 12-bit bike weight and 0xFFFF for user weight. The gear ratio has no such
            // check.
            if (receivedPage.WheelDiameter == 0xFF)
            {
                LogEvent("Invalid wheel diameter, value set to default: 70cm");
                WheelDiameter = DefaultWheelDiameter; 
            }

            if (receivedPage.BikeWeight == 0xFFF)
            {
                LogEvent("Invalid bike weight, value set to default: 10kg");
                BikeWeight = DefaultBikeWeight; 
            }

            if (receivedPage.UserWeight == 0xFFFF)
            {
                LogEvent("Invalid user weight, value set to default: 75kg");
                UserWeight = DefaultUserWeight; 
            }

            // Forces are recomputed with the new weights only in simulation mode; in other modes
            // the previous SimulatedResistance stays.
            if (TrainingMode == TrainingMode.Simulation)
            {
                UpdateResistanceCalculations();
            }
            // Listeners are notified last, after defaults have been substituted.
            OnUserConfigurationPageReceived(receivedPage);
        }

        internal override void HandlePage(CalibrationPage receivedPage)
        {
            // The request is stored, logged and announced before any reply. An automatic reply
            // sends the CalibrationResponse object that the constructor initialised.
            CalibrationRequest = receivedPage;
            LogEvent(string.Format("Calibration Request Received \n Zero Offset Requested:{0} \n Spin-down Requested:{1}", receivedPage.CalibrationRequestResponse.ZeroOffsetCalibration, receivedPage.CalibrationRequestResponse.SpindownCalibration));
            OnCalibrationPageReceived(receivedPage);
            if (AutoCalibrationResponseEnabled)
            {
                SendCalibrationResponseMessage(CalibrationResponse, 3);
            }
        } 

        internal override void HandlePage(ControlBasicResistancePage receivedPage)
        {
            base.HandlePage(receivedPage);
            // Raw value is in 0.5 % steps, so raw 200 gives 100 %.
            TotalResistance = receivedPage.TotalResistance * 0.5;
            LogEvent("Received Basic Resistance Page");
            LogEvent(string.Format("Total Resistance: {0}%", TotalResistance));
            // Target power and simulated resistance are cleared so that only the basic-resistance
            // target is non-zero; the other control handlers do the same for their own mode.
            TargetPower = 0;
            SimulatedResistance = 0;
        }

        internal override void HandlePage(ControlTargetPowerPage receivedPage)
        {
            base.HandlePage(receivedPage);
            // Raw value is in 0.25 W steps, so raw 1000 gives 250 W.
            TargetPower = receivedPage.TargetPower * 0.25;
            LogEvent("Received Target Power Page");
            LogEvent(string.Format("Target Power: {0}W", TargetPower));
            TotalResistance = 0;
            SimulatedResistance = 0;
        }

        internal override void HandlePage(ControlWindResistancePage receivedPage) 
        {
            base.HandlePage(receivedPage);

            // Raw value is in 0.01 kg/m steps, so raw 51 gives the default 0.51 kg/m.
            WindResistanceCoefficient = receivedPage.WindResistanceCoefficient * 0.01;
            // Raw wind speed is offset by 127 km/h: raw 127 gives 0, raw 137 gives 10 and raw 0
            // gives -127.
            WindSpeed = receivedPage.WindSpeed - 127;
            // Raw drafting factor is in 0.01 steps, so 100 becomes 1.00.
            DraftingFactor = receivedPage.DraftingFactor * 0.01;
            LogEvent("Received Wind Resistance Page");

            // The marker checks read the raw fields and overwrite the scaled values computed
            // above.
            if (receivedPage.WindResistanceCoefficient == 0xFF)
            {
                LogEvent("Invalid Wind Resistance coefficient, value set to default: 0.51kg/m");
                WindResistanceCoefficient = DefaultWindResistanceCoefficient; 
            }

            if (receivedPage.WindSpeed == 0xFF)
            {
                LogEvent("Invalid Wind Speed, value set to default: 0 km/hr");
                WindSpeed = DefaultWindSpeed; 
            }

            if (receivedPage.DraftingFactor == 0xFF)
            {
                LogEvent("Invalid Drafting Factor, value set to default: 1.0");
                DraftingFactor = DefaultDraftingFactor; 
            }

            LogEvent(string.Format("Received Wind Resistance page: \n Wind Resistance Coefficient: {0}kg/m \n Wind Speed: {1}km/hr \n Drafting Factor: {2}", WindResistanceCoefficient, WindSpeed, DraftingFactor));

            // Forces are recomputed from the new wind values before the other modes' targets are
            // cleared.
            UpdateResistanceCalculations();
            TotalResistance = 0;
            TargetPower = 0;
        }

        internal override void HandlePage(ControlTrackResistancePage receivedPage)
        {
            base.HandlePage(receivedPage);

            // Raw grade is in 0.01 % steps offset by 200 %: raw 20000 gives 0 % and raw 20500
            // gives 5 %.
            Grade = (receivedPage.Grade * 0.01) - 200;
            // Raw value is in 0.00005 steps, so raw 80 gives the default 0.004.
            RollingResistanceCoefficient =  receivedPage.RollingResistanceCoefficient * 0.00005;
            
            // 0xFFFF and 0xFF are the all-ones markers for the 16-bit grade and the 8-bit
            // coefficient.
            if (receivedPage.Grade == 0xFFFF)
            {
                LogEvent("Invalid Grade, value set to default: 0%");
                Grade = DefaultGrade; 
            }

            if (receivedPage.RollingResistanceCoefficient == 0xFF)
            {
                LogEvent("Invalid Rolling Resistance Coefficient, value set to default: 0.004");
                RollingResistanceCoefficient = DefaultRollingResistanceCoefficient; 
            }

            LogEvent(string.Format("Received Track Resistance page:\n Grade: {0}%\n Rolling Resistance Coefficient: {1}", Grade, RollingResistanceCoefficient));

            UpdateResistanceCalculations();
            TotalResistance = 0;
            TargetPower = 0;
        }
        
        
        /// <summary>
        /// Runs on each channel transmit event. It advances the simulation and updates page
        /// contents, then either broadcasts one scheduled page or hands the event to the page
        /// sender.
        /// </summary>
        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            double interTickTime;
            
            //Required Cycling Speed before updating CalculateTickTime
            if (BikeSpeed != 0)
            {
                // Time in ms for one wheel turn: the circumference in mm (diameter in cm × 10 × π)
                // divided by the speed in mm/ms (km/h ÷ 3.6). At 70 cm and 30 km/h this is about
                // 264 ms.
                interTickTime = 3.6 * WheelDiameter * 10 * Math.PI / BikeSpeed;
            }
            else
            {
                // At zero speed, a fixed 10-minute interval stands in for the division, which
                // would give infinity, so wheel events practically stop.
                interTickTime = 600000;  //10 minutes
            }

            // Any exception is logged with its stack trace and that event's transmission is
            // skipped; the next event runs the whole sequence again.
            try
            {
                // Page contents are updated before a page is chosen, so whichever page goes out
                // carries this event's values.
                var results = trainerSimulatorEngine.Next(interTickTime);
                UpdateDataContent(results);

                // While the page sender is busy, the scheduled pages wait, although the simulator
                // has still advanced above.
                if (pageSender.IsBusy)
                {
                    pageSender.HandleTransmit(eventID); //HANDLE ACK data page sequence
                }
                else    //Regular Scheduled Sequence
                {
                    // The scheduler chooses the page, which is encoded into a fresh eight-byte
                    // buffer between the pre-encode and pre-send hooks.
                    var txPage = txScheduler.NextPage();
                    var txBuff = new byte[8];
                    OnPreEncode();
                    txPage.Encode(txBuff);

                    OnPreSendBroadcast(txBuff);
                    masterChannel.SendBroadcastData(txBuff);   //Broadcast message 
                }
            }
            catch (Exception e)
            {
                LogEvent("Error: " + e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Turns one simulator step into page fields. It accumulates ticks, event time, distance
        /// and elapsed time, then copies speed, state and lap toggle into the general pages, and
        /// power, cadence and torque values into the two trainer pages.
        /// </summary>
        void UpdateDataContent(EventSimulatorEngine.SimulatorResults results)
        {
            var addedTicks = (byte)results.ElapsedEvents;
            // Converts milliseconds to 1/2048 s units with truncation, so 263.9 ms becomes 540.
            var addedTime = (ushort)((results.ElapsedTime * 2048.0) / 1000.0);      //fractional part of a second (1/2048). 
            // km/h × ms ÷ 3600 gives metres, so 30 km/h for 250 ms adds about 2.08 m.
            distanceTraveled += (results.IntervalLength * BikeSpeed) / 3600.0;

            wheelTicks += addedTicks;
            wheelPeriod += addedTime;

            GeneralFe.EquipmentType = FeType;
            // Elapsed time is in 0.25 s units, so each 250 ms adds one; the total is kept in
            // milliseconds so no fractional remainder is lost, and the byte wraps every 64 s.
            elapsedTime += results.IntervalLength;
            GeneralFe.ElapsedTime = (byte)(elapsedTime / 250.0);
            GeneralFe.DistanceTraveled = (byte)distanceTraveled;
            // Converts km/h to 0.001 m/s units, so 30 km/h becomes 8333.
            GeneralFe.Speed = (ushort)((BikeSpeed * 1000.0)/3.6);
            GeneralFe.LapToggle = LapToggle;
            GeneralFe.State = FeState;

            GeneralFeMetabolic.LapToggle = LapToggle;
            GeneralFeMetabolic.State = FeState;

            GeneralFeSettings.LapToggle = LapToggle;
            GeneralFeSettings.State = FeState;

            // The trainer page adds this step's ticks to its own count, whereas the torque page
            // below copies the running wheelTicks total.
            SpecificTrainer.EventCount += addedTicks;
            SpecificTrainer.InstantaneousCadence = Cadence;
            // Power accumulates once per wheel event: at 283 W, one event adds 283. The product is
            // cast to ushort before it is added.
            SpecificTrainer.AccumulatedPower += (ushort)(InstantaneousPower * addedTicks);
            SpecificTrainer.InstantaneousPower = InstantaneousPower;
            SpecificTrainer.LapToggle = LapToggle;
            SpecificTrainer.State = FeState;


            SpecificTrainerTorque.EventCount = wheelTicks;
            SpecificTrainerTorque.WheelTicks = wheelTicks;
            // Accumulated torque uses a 1/32 Nm resolution, so each event at 15 Nm adds 480.
            SpecificTrainerTorque.AccumulatedTorque += (ushort)(addedTicks * WheelTorque * 32); //resolution 1/32 Nm
            SpecificTrainerTorque.WheelPeriod = wheelPeriod;
            SpecificTrainerTorque.LapToggle = LapToggle;
            SpecificTrainerTorque.State = FeState;
        }

        /// <summary>
        /// Recomputes the gravitational, rolling and wind forces in newtons and stores their sum as
        /// SimulatedResistance. It runs only from the page handlers, so later changes to BikeSpeed
        /// or the weights take effect at the next such page. The coefficients and drafting factor
        /// start at 0, so before any wind page arrives the wind term is 0.
        /// </summary>
        private void UpdateResistanceCalculations()
        {
            // Mass × grade fraction × 9.81, so 85 kg on a 5 % grade gives about 41.7 N.
            GravitationalResistance = ((BikeWeight + UserWeight) * Grade / 100 * 9.81);
            // Also with g = 9.81: 85 kg with a coefficient of 0.004 gives about 3.34 N.
            RollingResistance = ((BikeWeight + UserWeight) * RollingResistanceCoefficient * 9.81);
            // Drafting × ½ × coefficient × the square of air speed in m/s. At 30 km/h with no
            // wind, a 0.51 kg/m coefficient and drafting 1, this gives about 17.7 N.
            WindResistance = DraftingFactor * (0.5 * WindResistanceCoefficient * Math.Pow(((BikeSpeed + WindSpeed) / 3.6),2));
            // With the examples above, the total is about 62.7 N.
            SimulatedResistance = WindResistance + RollingResistance + GravitationalResistance;

            LogEvent("Updating Resistance Calculations");
        }
    }

    /// <summary>
    /// Describes the user and bike weight, and wheel diameter and (optional) gear ratio. 
    /// This information is used when calibrating to the correct weight and wheel speed.
    /// </summary>
    [System.ComponentModel.DisplayName("User Configuration")] 
    public class UserConfigurationPage : DataPage
    {
        /// <summary>
        /// These fields hold raw on-air units (0.01 kg, 0.05 kg, 1 cm and 0.03), which
        /// TrainerControlDevice scales on receipt.
        /// </summary>
        private ushort userWeight;
        private ushort bikeWeight;
        private byte wheelDiameter;
        private byte gearRatio;

        /// <summary>
        /// Specify the page number of this datapage.
        /// </summary>
        [System.ComponentModel.DisplayName("Data Page Number")] 
        public override byte DataPageNumber { get { return 55; } }

        /// <summary>
        /// Gets or sets Minimum: 0 kg Maximum: 655.35 kg Resolution: 0.01 kg
        /// </summary>
        [System.ComponentModel.DisplayName("User Weight (0.01kg)")] 
        public ushort UserWeight
        {
            get { return userWeight; }
            set { Set(ref userWeight, value, "UserWeight"); }
        }

        /// <summary>
        /// Gets or sets Minimum: 0 kg Maximum: 204.75 kg Resolution: 0.05 kg
        /// </summary>
        [System.ComponentModel.DisplayName("Bike Weight (0.05kg)")] 
        public ushort BikeWeight
        {
            get { return bikeWeight; }
            set
            {
                // Bike weight has 12 bits on air, so values above 4095 (204.75 kg) are rejected
                // with an ArgumentException.
                if (value > 4095)
                    throw new ArgumentException();
                Set(ref bikeWeight, value, "BikeWeight");
            }
        }

        /// <summary>
        /// Gets or sets Minimum: 0 cm Maximum: 254 cm Resolution: 1 cm
        /// </summary>
        [System.ComponentModel.DisplayName("Wheel Diameter (cm)")] 
        public byte WheelDiameter
        {
            get { return wheelDiameter; }
            set { Set(ref wheelDiameter, value, "WheelDiameter"); }
        }

        /// <summary>
        /// Gets or sets Minimum: 0.15 Maximum: 7.65 cm Resolution: 0.03 cm
        /// </summary>
        [System.ComponentModel.DisplayName("Gear Ratio (0.03)")] 
        public byte GearRatio
        {
            get { return gearRatio; }
            set { Set(ref gearRatio, value, "GearRatio"); }
        }

        /// <summary>
        /// Converts and encodes the page and stores the contents in the data buffer
        /// </summary>
        /// 
        /// <param name="txBuffer">encoded buffer </param>
        public override void Encode(byte[] txBuffer)
        {
            // Layout: byte 0 holds the page number, bytes 1–2 user weight, byte 3 reserved, the
            // upper nibble of byte 4 plus all of byte 5 bike weight, byte 6 wheel diameter and
            // byte 7 gear ratio. txBuffer needs at least eight bytes.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = MelmeTec.Utils.BitManipulation.GetByte0(UserWeight);
            txBuffer[2] = MelmeTec.Utils.BitManipulation.GetByte1(UserWeight);
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            // Byte 4 is first filled with reserved ones and then only its upper nibble is
            // overwritten, so its lower nibble stays reserved. Bits 0–3 of bike weight go here,
            // and bits 4–11 go into byte 5.
            MelmeTec.Utils.BitManipulation.SetHighNibble(ref txBuffer[4],MelmeTec.Utils.BitManipulation.GetByte0(BikeWeight));
            txBuffer[5] = MelmeTec.Utils.BitManipulation.GetBits(BikeWeight, 4, 11);
            txBuffer[6] = WheelDiameter;
            txBuffer[7] = GearRatio;
        }

        /// <summary>
        /// Reads in an encoded page contents, then convert the values and sotres them in their respective fields
        /// </summary>
        /// <param name="rxBuffer">the encoded bfuffer received over ANT to be decoded</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Decode ignores byte 0 and assigns through the property setters. The bike weight
            // rebuilt from byte 4's upper nibble and byte 5 has at most 12 bits, so it always
            // passes the 4095 check.
            this.UserWeight = MelmeTec.Utils.BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            BikeWeight = MelmeTec.Utils.BitManipulation.GetUshort(MelmeTec.Utils.BitManipulation.GetByte(MelmeTec.Utils.BitManipulation.GetHighNibble(rxBuffer[4]), MelmeTec.Utils.BitManipulation.GetLowNibble(rxBuffer[5])), MelmeTec.Utils.BitManipulation.GetHighNibble(rxBuffer[5]));
            WheelDiameter = rxBuffer[6];
            GearRatio = rxBuffer[7];
        }
    }
}
