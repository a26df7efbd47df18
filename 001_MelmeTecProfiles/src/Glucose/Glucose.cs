namespace MelmeTec.Profiles.Glucose
{
	/// <summary>This class contains constants and enumerations used by ANT+ Glucose Meter devices.</summary>
	public static class Glucose 
	{

        /// <summary>The ANT device type for Glucose Meter devices.</summary>
        public static readonly byte DeviceType = 23;

        /// <summary>The lowest RF transmission type that can be used by a Glucose Meter device.</summary>
        public static readonly byte LowerTransmissionType = 5;

        /// <summary>The highest RF transmission type that can be used by a Glucose Meter device.</summary>
        public static readonly byte UpperTransmissionType = 0;

        /// <summary>Value indicating a constant transmission, used by Glucose Data page if it is not feasible to integrate over transmission times.</summary>
        public static readonly byte CurrentTimeConstantTransmission = 255;

        /// <summary>Value indicating a constant transmission, used by Glucose Data page if it is not feasible to integrate over transmission/update intervals.</summary>
        public static readonly byte IntervalConstantTransmission = 255;

        /// <summary>The ANT channel frequency for Glucose Meter devices.</summary>
        public static readonly byte DefaultBeaconFrequency = 255;

        /// <summary> The ANT channel period for Glucose Meter devices. </summary>
        public static readonly byte DefaultBeaconPeriod = 255;

        /// <summary>The value used to indicate an unknown sensor term.</summary>
        public static readonly uint UnknownSensorTerm = 16777215;

        /// <summary>The value used to indicate a high or low blood glucose alert is disabled.</summary>
        public static readonly ushort AlertDisabled = 0;

        /// <summary>The value used to indicate a high or low blood glucose alert cannot be configured.</summary>
        public static readonly ushort AlertNotConfigurable = 65535;

        /// <summary>The value used to indicate a sensor term is not applicable.</summary>
        public static readonly byte SensorTermLengthNA = 0;

		#region NESTED CLASSES

        /// <summary>Class for holding the glucose status bool-fields as properties.</summary>
        public class Status : MelmeTec.Types.BindableObject
        {
            /// <summary>
            /// Bits 0-6 of byte 1 of the Glucose Data page carry these seven flags, in declaration
            /// order. High alert is bit 0 and request further status is bit 6.
            /// </summary>
            private bool highAlert;
            /// <summary>True for a high user-configured blood glucose alert, false for no alert.</summary>
            [System.ComponentModel.DisplayName("High Alert")]
            public bool HighAlert { get { return highAlert; } set { Set(ref highAlert, value); } }

            /// <summary>
            /// Encoded as bit 1 of Glucose Data byte 1.
            /// </summary>
            private bool lowAlert;
            /// <summary>True for a low user-configured blood glucose alert, false for no alert.</summary>
            [System.ComponentModel.DisplayName("Low Alert")]
            public bool LowAlert { get { return lowAlert; } set { Set(ref lowAlert, value); } }

            /// <summary>
            /// Encoded as bit 2 of Glucose Data byte 1.
            /// </summary>
            private bool below55;
            /// <summary>Device specific indicator of sensor status or a specific alert condition, but always used for <55 mg/dL alert condition</summary>
            [System.ComponentModel.DisplayName("Below 55")]
            public bool Below55 { get { return below55; } set { Set(ref below55, value); } }

            /// <summary>
            /// Encoded as bit 3 of Glucose Data byte 1.
            /// </summary>
            private bool risingAlert;
            /// <summary>Device specific indicator of sensor status or a specific alert condition, but always used for rising rate of change alert condition</summary>
            [System.ComponentModel.DisplayName("Rising Alert")]
            public bool RisingAlert { get { return risingAlert; } set { Set(ref risingAlert, value); } }

            /// <summary>
            /// Encoded as bit 4 of Glucose Data byte 1.
            /// </summary>
            private bool fallingAlert;
            /// <summary>Device specific indicator of sensor status or a specific alert condition, but always used for falling rate of change alert condition</summary>
            [System.ComponentModel.DisplayName("Falling Alert")]
            public bool FallingAlert { get { return fallingAlert; } set { Set(ref fallingAlert, value); } }

            /// <summary>
            /// Encoded as bit 5 of Glucose Data byte 1.
            /// </summary>
            private bool requestFurtherError;
            /// <summary>True to request Error Detail (Sub-Page 1) information to be transmitted.</summary>
            [System.ComponentModel.DisplayName("Request Further Error")]
            public bool RequestFurtherError { get { return requestFurtherError; } set { Set(ref requestFurtherError, value); } }

            /// <summary>
            /// Encoded as bit 6 of Glucose Data byte 1. Bit 7 is always written as zero by the data
            /// page.
            /// </summary>
            private bool requestFurtherStatus;
            /// <summary>True to request Status Detail (Sub-Page 2) information to be transmitted.</summary>
            [System.ComponentModel.DisplayName("Request Further Status")]
            public bool RequestFurtherStatus { get { return requestFurtherStatus; } set { Set(ref requestFurtherStatus, value); } }

            /// <summary> Empty ToString method. </summary>
            public override string ToString()
            {
                // An empty string keeps an expandable property grid row from showing the type name
                // next to the nested flags.
                return string.Empty;
            }
        }

        #endregion NESTED CLASSES

		#region ENUMERATIONS

		/// <summary>This enumeration contains the glucose meter defined pages for encoding.</summary>
		internal enum DefinedPages : byte 
	    {
            /// <summary>Glucose status, operating time, and status indicators necessary during synchronous and asynchronous channel operation.</summary>
            GlucoseBeacon = 0,

            /// <summary>Real time blood glucose value.</summary>
            GlucoseData = 1,

            /// <summary>Operating time (seconds since initialization..) and sensor implant life.</summary>
            SensorTimeAndTerm = 2,

            /// <summary>Alert status.</summary>
            Alerts = 3,

            /// <summary>Contains identification information for plug-in devices.</summary>
            SubPagedData = 4,

            /// <summary>Response to Hash Value Contents</summary>
            HashValueValidationResponse = 5,

            /// <summary>Glucose data transmitted once every update interval (same format as the Glucose Data Page).</summary>
            PriorGlucoseData = 6,

            /// <summary>This data page is used to request a state change request.</summary>
            RequestStateChange = 0x10,
            /// <summary>This data page is used to request a command action via the command queue.</summary>
            Command = 0x11,
            /// <summary>This data page is used to request, set and indicate device calibration status.</summary>
            CalibrationValue = 0x12,
            /// <summary>This data page is used to Validate Hash Value.</summary>
            ValidateHashValue = 0x13,

            /// <summary>Provides required glucose meter information to initiate handover and reception of glucose data from the receiver.</summary>
            GlucoseBeaconHandoff = 0x20
	    };

        /// <summary>This enumeration contains the glucose meter defined sub-pages.</summary>
        internal enum DefinedSubPages : byte
        {
            /// <summary>Error detail.</summary>
            ErrorDetail = 1,

            /// <summary>Status detail.</summary>
            StatusDetail = 2,

            /// <summary>Capabilites of the device.</summary>
            Capabilities = 3,

            /// <summary>Calibration lower limits.</summary>
            CalibrationLowerLimit = 4,
            
            /// <summary>Calibration upper limits.</summary>
            CalibrationUpperLimit = 5,

            /// <summary>Daily Alert File details</summary>
            DailyAlertFileDetail = 6
        }

		/// <summary>This enumeration contains the glucose meter channel period definitions for encoding/decoding the Glucose Beacon page.</summary>
		public enum ChannelPeriod : byte 
	    {
			/// <summary>0.5 Hz</summary>
			HalfHz = 0,
			/// <summary>1 Hz</summary>
			OneHz = 1,
			/// <summary>2 Hz</summary>
			TwoHz = 2,
			/// <summary>4 Hz</summary>
			FourHz = 3,
			/// <summary>8 Hz</summary>
			EightHz = 4
	    };

        /// <summary>This enumeration contains the glucose meter transmit interval resolution definitions for encoding/decoding the Glucose Beacon page.</summary>
        public enum TransmitIntervalResolution : byte 
	    {
			/// <summary>8 seconds</summary>
			EightSecond = 0,
			/// <summary>Continuous, used for constant transmissions</summary>
			Continuous = 15
	    };

        /// <summary>This enumeration contains the glucose meter update interval resolution definitions for encoding/decoding the Glucose Beacon page.</summary>
        public enum UpdateIntervalResolution : byte 
	    {
			/// <summary>8 seconds</summary>
			EightSecond = 0,
			///<summary>0.25 seconds</summary>
			QuarterSecond = 1,
			/// <summary>0.5 seconds</summary>
			HalfSecond = 2,
			/// <summary>1 second</summary>
			OneSecond = 3,
			/// <summary>2 seconds</summary>
			TwoSeconds = 4,
			/// <summary>Continuous, used for constant transmissions</summary>
			Continuous = 15
	    };

        /// <summary>This enumeration contains the rate of change direction definitions used for encoding/decoding the Glucose Data page.</summary>
        public enum RateOfChange : byte 
	    {
			/// <summary>Unavailable</summary>
			Unavailable = 0,
			/// <summary>Rapidly Increasing</summary>
			RapidlyIncreasing = 1,
			/// <summary>Increasing</summary>
			Increasing = 2,
			/// <summary>Slowly Increasing</summary>
			SlowlyIncreasing = 3,
			/// <summary>Steady</summary>
			Steady = 4,
			/// <summary>Slowly Decreasing</summary>
			SlowlyDecreasing = 5,
			/// <summary>Decreasing</summary>
			Decreasing = 6,
			/// <summary>Rapidly Decreasing</summary>
			RapidlyDecreasing = 7
	    };

        /// <summary>This enumeration contains the requested state types used for encoding/decoding the Request State Change Data page.</summary>
        public enum RequestedState : byte 
	    {
			/// <summary>Beacon</summary>
			Beacon = 0,
			/// <summary>Data Exchange</summary>
			DataExchange = 1
	    };

        /// <summary>This enumeration contains the transmitter id validation results used for encoding/decoding the Hash Value Validation Response Data page.</summary>
        public enum ResponseID : byte 
	    {
			/// <summary>Incorrect transmitter id</summary>
			IncorrectTransmitterID = 0,
			/// <summary>Correct transmitter id</summary>
			CorrectTransmitterID = 1
	    };

        /// <summary>This enumeration contains command structures used for encoding/decoding the Execute Command Data page.</summary>
        public enum CommandID : byte 
	    {
			/// <summary>Start</summary>
			Start = 0,
			/// <summary>Set time</summary>
			SetTime = 1,
			/// <summary>Stop</summary>
			Stop = 255
		};

        /// <summary>This enumeration contains the time to sensor expiry definitions used for encoding/decoding the Status Details Data page.</summary>
        public enum TimeToSensorExpiry : byte 
	    {
			/// <summary>No expiry/Not applicable</summary>
			NoExpiry = 0,
			/// <summary>Less than 6 hours remaining</summary>
			Less6Hrs = 1,
			/// <summary>Less than 2 hours remaining</summary>
			Less2Hrs = 2,
			/// <summary>Less than 30 minutes remaining</summary>
			Less30Min = 3,
			/// <summary>Expired</summary>
			Expired = 4,
			/// <summary>Less than 12 hours remaining</summary>
			Less12Hrs = 5,
			/// <summary>Less than 1 hour remaining</summary>
			Less1Hr = 6
	    };

        /// <summary>This enumeration contains the glucose meter warning/no warning definitions used for encoding/decoding the Status Detail Data page.</summary>
        public enum BatteryWarning : byte 
	    {
			/// <summary>No warning</summary>
			NoWarning = 0,
			/// <summary>Low battery</summary>
			LowBattery = 1,
			/// <summary>Not supported</summary>
			NotSupported = 2,
			/// <summary>Critical battery</summary>
			CriticalBattery = 3
	    }

        /// <summary>This enumeration contains the calibration status definitions used for encoding/decoding the Status Detail Data page.</summary>
        public enum CalibrationStatus : byte 
	    {
			/// <summary>No calibration in progress or pending</summary>
			None = 0,
			/// <summary>Calibration in progress</summary>
			InProgress = 1,
			/// <summary>Calibration timed out before matching user value</summary>
			TimeoutNoMatch = 2
	    };

        /// <summary>This enumeration contains the calibration type definitions.</summary>
        public enum CalibrationType : byte 
	    {
			/// <summary>No calibration required</summary>
			NoCalibrationRequired = 0,
			/// <summary>Startup1 calibration required</summary>
			Startup1CalibrationRequired = 1,
			/// <summary>Startup2 calibration required</summary>
			Startup2CalibrationRequired = 2,
			/// <summary>Post startup calibration required</summary>
			PostStartupCalibrationRequired = 3
	    };

        /// <summary>This enumeration contains the alert level definitions for encoding/decoding the Alert Data page</summary>
        public enum AlertLevel : byte 
	    {
			/// <summary>Disabled</summary>
			Disabled = 0,
			/// <summary>2 mgDL / min</summary>
			TwoMgDlMin = 1,
			/// <summary>3 mgDL / min</summary>
			ThreeMgDlMin = 2,
			/// <summary>Not configurable</summary>
			NotConfigurable = 15
	    };

        /// <summary>This enumeration contains glucose files by measurement recorded time.</summary>
        public enum GlucoseFileNumber : byte
        {
            /// <summary>All data.</summary>
            AllData = 1,

            /// <summary>3 hours of data.</summary>
            ThreeHours = 2,

            /// <summary>6 hours of data.</summary>
            SixHours = 3,

            /// <summary>12 hours of data.</summary>
            TwelveHours = 4,

            /// <summary>24 hours of data.</summary>
            TwentyFourHours = 5
        }

        /// <summary>This enumeration contains the prior glucose data measurement number.</summary>
        public enum NumberOfPriorMeasurement : byte
        {
            /// <summary>Prior measurement.</summary>
            PriorMeasurement = 0,

            /// <summary>2nd prior measurement.</summary>
            SecondPriorMeasurement = 1,

            /// <summary>3rd prior measurement.</summary>
            ThirdPriorMeasurement = 2
        }

        /// <summary>This enumeration contains the alert status definitons.</summary>
        public enum AutoManualAlerts
        {
            /// <summary>Associated with corresponding glucose data page.</summary>
            Auto = 1, 

            /// <summary>Associated with last Request Manual Alert command.</summary>
            ManualTemporary = 2, 

            /// <summary>Associated with Request Manual Alert command.</summary>
            ManualPermanent = 3
        }

        /// <summary>This enumeration contains the concentration definitions used by the Glucose Data Page.</summary>
        public enum Concentration : ushort 
	    {
            /// <summary>Uninitialized/Manual glucose</summary>
            Uninitialized = 0, 

            /// <summary>Unavailable</summary>
            Unavailable = 1, 

            /// <summary>File based data only</summary>
            FileBasedDataOnly = 2, 

            /// <summary>Equilibrium - 25%</summary>
            Equilibrium25 = 3, 

            /// <summary>Equilibrium - 50%</summary>
            Equilibrium50 = 4, 

            /// <summary>Equilibrium - 75%</summary>
            Equilibrium75 = 5,

            /// <summary>Equilibrium - 100%</summary>
            Equilibrium100 = 6
	    };

		#endregion ENUMERATIONS
	}
}
