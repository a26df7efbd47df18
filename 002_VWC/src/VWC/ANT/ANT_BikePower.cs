/*
 * Drives one ANT USB dongle as a receiver for three sensors: a bike power meter on channel 0, a
 * heart-rate strap on channel 1 and fitness equipment on channel 2. The constructor sets up the
 * network, wires each display's events to static handlers and turns the channels on through Init.
 * The handlers reach the shared object through GetInstance and store the newest readings with
 * timestamps. The getters return those readings only while they are recent; otherwise they return
 * a negative status code, and some first restart a channel. Control pages such as target power,
 * slope and resistance go out through the same display objects.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.BikePower;
using MelmeTec.Profiles.FitnessEquipment;
using MelmeTec.Profiles.HeartRate;
using System;

namespace VWC.ANT
{
    public class ANT_BikePower
    {
        /// <summary>
        /// Shared object returned by GetInstance. The constructor assigns it before Init, so
        /// handlers that fire during start-up find this object instead of building a second one.
        /// </summary>
        private static ANT_BikePower instance = null;
        private ANT_Device USB_Dongle;
        private MelmeTec.Types.Network MelmeTecNetwork;
        private BikePowerDisplay bpdisp;
        private BikePowerDisplay bpdisp2;
        private HeartRateDisplay hrdisp;
        private FitnessEquipmentDisplay fiteqdisp;
        /// <summary>
        /// Set by both heart-rate handlers. GetCurrentHeartrate treats readings as current for 10
        /// seconds after this time.
        /// </summary>
        private DateTime lastHRValue;
        private DateTime lastBPValue;
        /// <summary>
        /// Time of the last power page, whether or not its event count was new. Nothing in this
        /// class reads it.
        /// </summary>
        private DateTime lastBPPage;
        /// <summary>
        /// Event count of the last power page whose values were taken. It is compared with each new
        /// page to detect repeats.
        /// </summary>
        private double lastBPPageEventTime;
        private double currentPower = 0;
        private double currentCadence = 0;
        private double currentHeartRate = 0;
        private double currentPedalPowerPercent = 0;
        /// <summary>
        /// Text set by the manufacturer-page handlers.
        /// </summary>
        private string manufacturer = "unknown";

        //** Constructor ***/
        public ANT_BikePower()
        {
            //Define Network Key for ANT+
            byte networkNumber = (byte)(0x39);
            // Passed both to the dongle and to the network object below, so both sides use the
            // same key.
            byte[] networkKey = (new byte[] { (byte)(0x00), (byte)(0x00), (byte)(0x00), (byte)(0x00), (byte)(0x00), (byte)(0x00), (byte)(0x00), (byte)(0x00) });
            byte network = (byte)(0x00);

            // The dongle is reset before the key is set so that configuration starts from a known
            // state.
            USB_Dongle = new ANT_Device();
            USB_Dongle.ResetSystem();
            USB_Dongle.setNetworkKey(network, networkKey);

            int DongleMaxChannels = USB_Dongle.getNumChannels();

            //3. Define Network
            MelmeTecNetwork = new MelmeTec.Types.Network(network, networkKey, networkNumber);

            // The channel indexes here must match the numbers used by GetBikeDeviceStatus (0),
            // GetHeartrateDeviceStatus (1) and GetFEQDeviceStatus (2).
            ANT_Channel antchannel1 = USB_Dongle.getChannel(0);
            ANT_Channel antchannel2 = USB_Dongle.getChannel(1);
            ANT_Channel antchannel3 = USB_Dongle.getChannel(2);

            // improved search
            antchannel2.setProximitySearch(10);
            antchannel2.setLowPrioritySearchTimeout(1);

            //BP Events
            bpdisp = new BikePowerDisplay(antchannel1, MelmeTecNetwork);
            // Both the power and heart-rate displays share the same static logging handler for
            // SensorFound.
            bpdisp.SensorFound += ActSensorFound;
            bpdisp.StandardPowerOnlyPageReceived += ActStandardPowerOnlyPage;
            bpdisp.StandardCrankTorquePageReceived += ActStandardCrankTorquePage;
            bpdisp.ManufacturerIdentificationPageReceived += ActManufacturerIdentificationPage;

            //HearBeat Events
            hrdisp = new HeartRateDisplay(antchannel2, MelmeTecNetwork);
            hrdisp.SensorFound += ActSensorFound;
            hrdisp.HeartRateDataReceived += ActHeartRateData;
            hrdisp.DataPageReceived += ActHRDataPage;
            hrdisp.ManufacturerIdPageReceived += ActHRManufacturerIdentificationPage;
            hrdisp.BatteryStatusPageReceived += ActHRBatteryStatusPage;

            //Fitness Equipment
            fiteqdisp = new FitnessEquipmentDisplay(antchannel3, MelmeTecNetwork);
            fiteqdisp.SpecificStationaryBikePageReceived += ActSpecificStationaryBikePage;

            // Init is run from inside the constructor. The handlers it can trigger call
            // GetInstance, so instance is assigned first.
            instance = this;
            Init();
        }

        /// <summary>
        /// Turns on all three channels: power, then fitness equipment, then heart rate. An
        /// exception is logged rather than thrown, so a channel after a failing one stays off.
        /// GetCurrentPower calls this again on every call while power data is stale.
        /// </summary>
        public void Init()
        {
            try
            {
                InitBikePower();
                InitFitnessEq();
                InitHeartRate();
            }
            catch (Exception ex)
            {
                VirtualWorldCycle.getSingleton().DebugOutput("ANT_BikePower.Init() " + ex.ToString() + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Reads the live state of one dongle channel. The status getters below catch any exception
        /// from this call and report it as -9.
        /// </summary>
        public ANT_ChannelStatus RequestANTChannelStatus(int chnum)
        {
            ANT_Channel antchannel = USB_Dongle.getChannel(chnum);
            ANT_ChannelStatus status = antchannel.requestStatus(10);
            return status;
        }
        /// <summary>
        /// Each channel is turned off before the dongle that owns it is disposed.
        /// </summary>
        public void Shutdown ()
        {
            bpdisp.TurnOff();                       //Turn off channels
            hrdisp.TurnOff();
            fiteqdisp.TurnOff();
            USB_Dongle.Dispose();                               //Close dongle
        }
        public void InitFitnessEq()
        {
            fiteqdisp.TurnOn();
        }

        public void InitBikePower()
        {
            bpdisp.TurnOn();                  //Turn on search ONLY AFTER changing channel configuration
        }

        static private void ActSensorFound(UInt16 v1, byte v2)
        {
            VirtualWorldCycle.getSingleton().DebugOutput("ANT ActSensorFound " + v1 + " " + v2);
        }

        public void InitHeartRate()
        {
            hrdisp.TurnOn();
            // Turns the channel on first, then sends a default mode settings page over it.
            hrdisp.SendModeSettingsPage(new MelmeTec.Profiles.Common.ModeSettingsPage());
        }
        /// <summary>
        /// Sends a basic resistance page and then a user configuration page with fixed values.
        /// </summary>
        public void CreateSettings()
        {
            MelmeTec.Profiles.FitnessEquipment.UserConfigurationPage ucp = new MelmeTec.Profiles.FitnessEquipment.UserConfigurationPage();
            ucp.WheelDiameter = 200;
            ucp.UserWeight = 85;
            ucp.GearRatio = 1; //1-230 0 =Ivnaid
            ucp.BikeWeight = 10;

            var brp = new MelmeTec.Profiles.FitnessEquipment.ControlBasicResistancePage();
            brp.TotalResistance = 1;
            fiteqdisp.SendBasicResistance(brp);
            fiteqdisp.SendUserConfiguration(ucp);
        }

        /// <summary>
        /// Sends the slope as a calibration slope request to the power meter, then sends a custom
        /// calibration parameter page left at its defaults.
        /// </summary>
        public void SetSlope(ushort value)
		{
            MelmeTec.Profiles.BikePower.CtfCalibrationSlopeRequestPage ucp = new CtfCalibrationSlopeRequestPage();
            ucp.Slope = value;
            bpdisp.SendCtfCalibrationSlopeRequest(ucp);

            MelmeTec.Profiles.BikePower.SetCustomCalibrationParameterPage scp = new SetCustomCalibrationParameterPage();
            bpdisp.SendSetCustomCalibrationParameterPage(scp);

		}
		/// <summary>
		/// The target power page counts quarter-watts, so the value is multiplied by 4: 250 W
		/// becomes 1000. The ushort cast holds up to 16383 W.
		/// </summary>
		public void SetWatt(int watt)
		{
			MelmeTec.Profiles.FitnessEquipment.ControlTargetPowerPage custom = new MelmeTec.Profiles.FitnessEquipment.ControlTargetPowerPage();
            custom.TargetPower = ((ushort)(watt * 4));
            fiteqdisp.SendTargetPower(custom);
        }
        public double getFEQ_TotalDistance()
		{
            return fiteqdisp.TotalDistanceTravelled;
        }
        public double getFEQ_SpeedMS()
		{
            return fiteqdisp.Speed;
        }
        public double getFEQ_SpeedKMH()
        {
            // Converts metres per second to km/h: 10 m/s gives 36 km/h.
            return fiteqdisp.Speed * 3.6;
        }
        /// <summary>
        /// Builds the object lazily on first use. The static event handlers use this to reach the
        /// fields.
        /// </summary>
        public static ANT_BikePower GetInstance()
        {
            if (instance == null)
            {
                instance = new ANT_BikePower();
            }
            return instance;
        }
        /// <summary>
        /// Takes the heart rate from the data and stamps the time, which keeps GetCurrentHeartrate
        /// returning it for 10 seconds.
        /// </summary>
        static private void ActHeartRateData(HeartRateData data, uint val)
        {
            ANT_BikePower thi = ANT_BikePower.GetInstance();
            thi.currentHeartRate = data.HeartRate;
            thi.lastHRValue = System.DateTime.Now;
        }
        /// <summary>
        /// Any heart-rate data page counts as a sign of life, even without a new rate value.
        /// </summary>
        static private void ActHRDataPage(MelmeTec.Profiles.Components.DataPage page, uint val)
        {
            ANT_BikePower thi = ANT_BikePower.GetInstance();
            thi.lastHRValue = System.DateTime.Now;
        }

        /// <summary>
        /// Example: two pages with event count 17 in a row. The first sets power, cadence and pedal
        /// share and stamps lastBPValue; the second only stamps lastBPPage.
        /// </summary>
        static private void ActStandardPowerOnlyPage(StandardPowerOnlyPage page, uint val)
        {
            ANT_BikePower thi = GetInstance();
            // Values are updated only when the event count changes, so repeated pages for the same
            // event do not refresh the "fresh data" time.
            if (thi.lastBPPageEventTime != page.EventCount)
            {
                thi.lastBPPageEventTime = page.EventCount;
                thi.currentPower = page.InstantaneousPower;
                thi.currentCadence = page.InstantaneousCadence;
                thi.currentPedalPowerPercent = page.PedalPowerPercent;
                thi.lastBPValue = DateTime.Now;
            }
            thi.lastBPPage = DateTime.Now;
        }

        static private void ActStandardCrankTorquePage(StandardCrankTorquePage page, uint val)
        {
        }

        static private void ActManufacturerIdentificationPage(MelmeTec.Profiles.Common.ManufacturerIdentificationPage page, uint val)
        {
            VirtualWorldCycle.getSingleton().DebugOutput("ANT ActManufacturerIdentificationPage " + val + " manuId " + page.ManufacturerIdentification+ " SN: "+page.ModelNumber);
            // Clears the manufacturer text; the ID and model number are only logged.
            GetInstance().manufacturer = "";
        }
        static private void ActHRManufacturerIdentificationPage(ManufacturerIdPage page, uint val)
        {
            VirtualWorldCycle.getSingleton().DebugOutput("ANT ActHRManufacturerIdentificationPage " + val + " manuId " + page.ManufacturerID+ " SN: "+page.SerialNumber);
            // Keeps the heart-rate sensor's ID and serial number as text, for example "id: 1 sn:
            // 42".
            GetInstance().manufacturer = "id: " + page.ManufacturerID + " sn: " + page.SerialNumber;
        }
        static private void ActHRBatteryStatusPage(BatteryStatusPage page, uint val)
        {
            VirtualWorldCycle.getSingleton().DebugOutput("ANT ActHRBattery: level " + page.BatteryLevel + "  status " + page.BatteryStatus + "fracVolt " + page.FractionalBatteryVoltage);
        }

        static private void ActSpecificStationaryBikePage(MelmeTec.Profiles.FitnessEquipment.SpecificStationaryBikePage page, uint val)
        {
        }
        /// <summary>
        /// Returns the paired device number while channel 1 is tracking, and -1 while it is
        /// searching. For any other state it restarts the heart-rate channel and returns -2. It
        /// returns -9 if the status request throws.
        /// </summary>
        public int GetHeartrateDeviceStatus()
		{
            ANT_ChannelStatus e;
            try
            {
                e = RequestANTChannelStatus(1);
            }
			catch(Exception)
			{
                return -9;
			}

            switch(e.BasicStatus)
			{
                case ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING:
                    return (int)hrdisp.ExtendedDeviceNumber;
                case ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING:
                    return -1;
            }
            InitHeartRate();
            return -2;
        }
        /// <summary>
        /// Same rule as GetHeartrateDeviceStatus, applied to channel 0 and the power display.
        /// </summary>
        public int GetBikeDeviceStatus()
        {
            ANT_ChannelStatus e;
            try
            {
                e = RequestANTChannelStatus(0);
            }
            catch (Exception)
            {
                return -9;
            }

            switch (e.BasicStatus)
            {
                case ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING:
                    return (int)bpdisp.ExtendedDeviceNumber;
                case ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING:
                    return -1;
            }
            InitBikePower();
            return -2;
        }
        /// <summary>
        /// Same rule as GetHeartrateDeviceStatus, applied to channel 2 and the fitness equipment
        /// display.
        /// </summary>
        public int GetFEQDeviceStatus()
        {
            ANT_ChannelStatus e;
            try
            {
                e = RequestANTChannelStatus(2);
            }
            catch (Exception)
            {
                return -9;
            }

            switch (e.BasicStatus)
            {
                case ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING:
                    return (int)fiteqdisp.ExtendedDeviceNumber;
                case ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING:
                    return -1;
            }
            InitFitnessEq();
            return -2;
        }
        /// <summary>
        /// Prefers the display's own rate whenever it is positive. That value is returned only if a
        /// heart-rate event arrived in the last 10 seconds. Otherwise the result is the channel
        /// status code when it is negative; when the channel is tracking, it is -1. Example:
        /// tracking device 1234 with no data for 12 s gives -1.
        /// </summary>
        public double GetCurrentHeartrate()
        {
            if (hrdisp.HeartRate > 0)
                currentHeartRate = hrdisp.HeartRate;
            if ((DateTime.Now - lastHRValue).TotalMilliseconds < 10000)
                return currentHeartRate;


            else
            {
                int devicestate = this.GetHeartrateDeviceStatus();
                if (devicestate < 0)
                    return devicestate;
                return -1;
            }
        }
        /// <summary>
        /// Cadence and power share the 3-second freshness window based on lastBPValue, the time of
        /// the last new power event.
        /// </summary>
        public double GetCurrentCadence()
        {
            if ((DateTime.Now - lastBPValue).TotalMilliseconds < 3000)
                return currentCadence;
            return -1;
        }
        public double GetCurrentPower()
        {
            if ((DateTime.Now - lastBPValue).TotalMilliseconds < 3000)
                return currentPower;

            // Stale power restarts every channel, not only the power channel, before returning -1.
            Init();
            return -1;
        }


    }
}
