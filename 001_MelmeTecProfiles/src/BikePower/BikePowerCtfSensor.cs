using System;
using System.ComponentModel;
using System.Linq;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using ANT_Managed_Library;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    /// This class simulates a Bike Power Sensor (CTF). This class can be used
    /// to control a BikePowerCtfDisplay and/or to simulate a Bike Power Sensor (CTF).
    /// <para></para>
    /// It is based off the standard Bike Power class created to simulate Bike Power Standard sensors.
    /// See 
    /// <see cref="MelmeTec.Profiles.BikePower.BikePowerStandardSensor"/>, 
    /// <see cref="MelmeTec.Profiles.BikePower.BikePowerCtfDisplay.SensorType"/>, 
    /// </summary>
    [DisplayName("Bike Power Sensor (CTF)")]
    [ProfileInformation(Version="4.0",Icon="BikePowerIcon132.png")]
    public class BikePowerCtfSensor : BaseBikePowerSensor
    {
        //Public Objects
        /// <summary>
        /// This is the CTF Main Data Page
        /// </summary>
        [DisplayName("CTF Main Data Page")]
        [Category("Data Pages")]
        [ExpandableObject]
        public CrankTorqueFrequencyPage CrankTorqueFrequencyMain { get; private set; }

        //Internal Objects
        internal readonly EventSimulatorEngine ctfSimulatorEngine;
        internal readonly TransmissionScheduler txScheduler;
        internal readonly PageParser dataPageParser = new PageParser();
        internal readonly PageSenderMaster pageSender;

        #region Event Handlers
        /// <summary>
        /// This is the PreEncode delegate. This is provided to allow the simulator to change
        /// the contents of the Data Page prior to encoding it into a Transmit Buffer.
        /// </summary>
        public event Action PreEncode = delegate { };
        /// <summary>
        /// This is the PreSendBroadcast delegate. This is provided to allow the listener
        /// to log or print the content of the transmit buffer just prior to sending
        /// on the ANT Master channel.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = delegate { };
        /// <summary>
        /// This is the DataPageReceived delegate. This handles all the data pages
        /// that are received on any broadcast. This is provided to allow the simulator
        /// to log or print the content of the receive buffer upon reception.
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };
        /// <summary>
        /// This is the StandardCalibrationPageReceived delegate. This handles Data Pages
        /// that are not specifically handles by the CTF. This also includes all Global
        /// Data Pages not defined by the CTF.
        /// </summary>
        public event Action<StandardCalibrationPage> StandardCalibrationPageReceived = delegate { };
        /// <summary>
        /// This is the GeneralCalibrationRequestPageReceived delegate. This handles all
        /// calibrations requests that are not defined by the CTF. This is intended to
        /// be the opportunity to manually send a response if AutoCalibrationResponseEnabled
        /// has been set to false. 
        /// </summary>
        public event Action<GeneralCalibrationRequestPage> GeneralCalibrationRequestPageReceived = delegate { };
        /// <summary>
        /// This is the CtfCalibrationSerialNumberRequestPageReceived delegate. This handles all
        /// calibrations requests for Saving a Serial Number.
        /// </summary>
        public event Action<CtfCalibrationSerialNumberRequestPage> CtfCalibrationSerialNumberRequestPageReceived = delegate { };
        /// <summary>
        /// This is the CtfCalibrationSlopeRequestPageReceived delegate. This handles all
        /// calibrations requests for saving a Slope (sensitivity).
        /// </summary>
        public event Action<CtfCalibrationSlopeRequestPage> CtfCalibrationSlopeRequestPageReceived = delegate { };
        #endregion
        #region Public Objects
        /// <summary>
        /// Defaults to true, so calibration requests are answered automatically unless a user turns
        /// this off.
        /// </summary>
        bool autoCalibrationResponseEnabled = true;
        /// <summary>
        /// This is a boolean that indicates whether the response to a calibration
        /// request is automatic or manual. If this is set to false, then the response
        /// must be sent manually.
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Auto Calibration Response Enabled")]
        public bool AutoCalibrationResponseEnabled
        {
            get
            {
                return autoCalibrationResponseEnabled;
            }
            set
            {
                Set(ref autoCalibrationResponseEnabled, value, "AutoCalibrationResponseEnabled");
            }
        }

        double crankTorque;
        ushort torqueTicksStamp;
        double slope;
        /// <summary>
        /// The serial number can only be changed by a received serial-number request, because the
        /// property setter is private.
        /// </summary>
        ushort serialNumber; // 16-bit value saved in the sensor's flash
        ushort offset;
        /// <summary>
        /// This is used to set the Sensor Serial Number. This is primarily for informational 
        /// purposes not really intended to be modified; however, if the sensor is controlled,
        /// by a different ID, this might need to be changed to not read '0'.
        /// </summary>
        [DisplayName("Saved Serial Number")]
        [Category("Calibration")]
        public ushort SerialNumber
        {
            get
            {
                return serialNumber;
            }
            private set
            {
                Set(ref serialNumber, value, "SerialNumber");
            }
        }
        /// <summary>
        /// This is used to set the Sensor Sensor Offset. 
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Offset")]
        public ushort Offset
        {
            get
            {
                return offset;
            }
            set
            {
                Set(ref offset, value, "Offset");
            }
        }

        CtfCalibrationSerialNumberRequestPage ctfCalibrationSerialNumberRequest;
        /// <summary>
        /// This is intended to be the received save Serial Number request
        /// </summary>
        [ExpandableObject]
        [DisplayName("Save Serial Number To Flash")]
        [Category("Received Calibration Request Pages")]
        public CtfCalibrationSerialNumberRequestPage CtfCalibrationSerialNumberRequest
        {
            get
            {
                return ctfCalibrationSerialNumberRequest;
            }
            private set
            {
                Set(ref ctfCalibrationSerialNumberRequest, value, "CtfCalibrationSerialNumberRequest");
            }
        }

        CtfCalibrationSlopeRequestPage ctfCalibrationSlopeRequest;
        /// <summary>
        /// This is intended to be a received save Slope request
        /// </summary>
        [Category("Received Calibration Request Pages")]
        [ExpandableObject]
        [DisplayName("Save Slope To Flash")]
        public CtfCalibrationSlopeRequestPage CtfCalibrationSlopeRequest
        {
            get
            {
                return ctfCalibrationSlopeRequest;
            }
            private set
            {
                Set(ref ctfCalibrationSlopeRequest, value, "CtfCalibrationSlopeRequest");
            }
        }

        double cadence = 60.0;
        /// <summary>
        /// Get or Set the Cadence in rounds/minute (rpm)
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Cadence (rpm)")]
        public double Cadence
        {
            get
            {
                return cadence;
            }
            set
            {
                Set(ref cadence, value, "Cadence");
                // Power in watts is torque times angular velocity, and rpm × π/30 converts rpm to
                // rad/s. For example, 45 Nm at 60 rpm gives 45 × 2π ≈ 282.7, which truncates to
                // 282. The ushort cast wraps on values above 65535 and on negative results.
                InstantaneousPower = (ushort)(CrankTorque * Cadence * Math.PI / 30.0D);
            }
        }

        /// <summary>
        /// Get or Set the Crank Torque in Newton meters (Nm). The Total
        /// effective crank torque. Takes into account the potential
        /// crank length while maintaining the meters, to eliminate
        /// multiple conversions. Sort of reverse calculate the almost
        /// hypotenuse description, leaving length of the crank unaccounted.
        /// </summary>
        [DisplayName("Crank Torque (Nm)")]
        [Category("Configuration")]
        public double CrankTorque
        {
            get
            {
                return crankTorque;
            }
            set
            {
                Set(ref crankTorque, value, "CrankTorque");
                // This uses the same formula as the Cadence setter so that power stays consistent
                // whichever input changes. The other input still holds its old value while this
                // one is being set.
                InstantaneousPower = (ushort)(CrankTorque * Cadence * Math.PI / 30.0D);
            }
        }

        double elapsedTime;
        /// <summary>
        /// Get the Elapsed (calculated) Time since the last packet. 
        /// Resolution 0.5ms. Calculated based on torque ticks and
        /// crank torque frequency.
        /// </summary>
        [DisplayName("Elapsed Time (s)")]
        [Category("Calculated Data")]
        public double ElapsedTime
        {
            get
            {
                return elapsedTime;
            }
            private set
            {
                Set(ref elapsedTime, value, "ElapsedTime");
            }
        }

        /// <summary>
        /// Get or Set the total number of Torque Ticks. Resolution 1/2048 s.
        /// Rolls over at 65535.
        /// <para></para>
        /// NOTE: Torque Ticks vs Timestamp: Time stamp is based on when the data is sent
        /// where as torque ticks are based on the last value read in the setting (slope)
        /// up to 2047 ticks.
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Torque Ticks Stamp")]
        public ushort TorqueTicksStamp
        {
            get
            {
                return torqueTicksStamp;
            }
            private set
            {
                Set(ref torqueTicksStamp, value, "TorqueTicksStamp");
            }
        }

        ushort torqueTicks;
        /// <summary>
        /// Get the number of Torque Ticks. (Calculated) This is the number of ticks
        /// since the last Update
        /// </summary>
        [DisplayName("Torque Ticks")]
        [Category("Calculated Data")]
        public ushort TorqueTicks
        {
            get
            {
                return torqueTicks;
            }
            private set
            {
                Set(ref torqueTicks, value, "TorqueTicks");
            }
        }

        double torqueFrequency;
        /// <summary>
        /// Get the Torque Frequency (Hz). The frequency associated with the torque input.
        /// </summary>
        [DisplayName("Torque Frequency (Hz)")]
        [Category("Calculated Data")]
        public double TorqueFrequency
        {
            get
            {
                return torqueFrequency;
            }
            private set
            {
                Set(ref torqueFrequency, value, "TorqueFrequency");
            }
        }

        /// <summary>
        /// This is the sensitivity of the sensor, once the sensitivity
        /// has been calibrated by a display, this is how the power meter
        /// uses the system to determine the actual power          
        /// <para></para>
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Saved Slope (Nm/Hz)")]
        public double Slope
        {
            get
            {
                return slope;
            }
            set
            {
                // Slope is accepted from 10 to 204.7 Nm/Hz, the page's 0.1 Nm/Hz units divided by
                // 10. Anything outside that range throws, including a received request that scales
                // to a value outside it.
                if ((value >= 10) && (value <= 204.7))
                {
                    Set(ref slope, value, "Slope");
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }
        #endregion


        /// <summary>
        /// Construct a BikePowerCtfSensor given the antChannel and Network Key.
        /// </summary>
        /// <param name="channel">Master ANT Channel</param>
        /// <param name="network">ANT Network Key</param>
        /// <exception cref="ArgumentException">ANT Master Channel is Invalid.</exception>
        public BikePowerCtfSensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            CrankTorqueFrequencyMain = new CrankTorqueFrequencyPage();

            // The transmission scheduler is given the main CTF page as its only page, so every
            // broadcast that is not a calibration reply carries this page.
            txScheduler = new TransmissionScheduler(1);
            txScheduler.SetMainPage(CrankTorqueFrequencyMain);
            dataPageParser.AddPage(new StandardCalibrationPage());
            // Calibration request pages use index 170. Requests that reach this index but match no
            // sub-index registered below are handled as the general offset request.
            dataPageParser.AddIndexPage(new GeneralCalibrationRequestPage(), 170); //'Ox aa'
            // Sub-index 16, 3 is mapped to the serial-number request and 16, 2 to the slope
            // request.
            dataPageParser.AddSubIndexPage(new CtfCalibrationSerialNumberRequestPage(), 16, 3);
            dataPageParser.AddSubIndexPage(new CtfCalibrationSlopeRequestPage(),16, 2);

            pageSender = new PageSenderMaster(MasterChannel);
            LogSources.Add(pageSender);

            ctfSimulatorEngine = new EventSimulatorEngine();

            Cadence = 60.0D;
            CrankTorque = 45;
            elapsedTime = 0;
            TorqueTicksStamp = 0;
            // The slope must be set in the range 10 to 204, or the constructor throws. A value of
            // 20 passes.
            Slope = 20;
        }

        /// <summary>
        /// Indicate to the meter that it is being turned on. Used only by simulators. 
        /// </summary>
        public override void TurnOn()
        {
            base.TurnOn();
            // Pending sends are cleared so that calibration replies queued before the sensor was
            // turned off are not sent after it is turned on again.
            pageSender.CancelPendingSends();
            ctfSimulatorEngine.Start();
            //Reset Elapsed Time & Torque Ticks, Offset
            ResetCalculations();
        }

        /// <summary>
        /// Indicate to the meter that it is being turned off. Used only by simulators.
        /// </summary>
        public override void TurnOff()
        {
            base.TurnOff();
            ctfSimulatorEngine.Stop();
        }

        #region Calibration Request Receive Methods
        /// <summary>
        /// Send an offset calibration response to the connected device.
        /// </summary>
        /// <param name="response">Calibration Response Page. This object must contain the current offset.</param>
        /// <param name="numberTx">Number of times to send. More than 1 will ensure the remote receives the value. A value of 4 is recommended.</param>
        public void SendOffsetCalibrationResponse(CtfCalibrationResponsePage response, byte numberTx = 1)
        {
            LogEvent(string.Format("Sending calibration message: {0}\n CTF Defined ID: {1}\n Offset: {2}", response.CalibrationID, response.CtfDefinedID, response.Offset));
            pageSender.SendPage(response, false, numberTx);
        }

        /// <summary>
        /// Send a General Calibration Response to the connected device
        /// </summary>
        /// <param name="response">Calibration Acknowledgement Response Page. This object must contain the CTF defined ID (acked ID) and the Calibration ID.</param>
        /// <param name="numberTx">Number of times to send. More than 1 will ensure the remote receives the value. A value of 4 is recommended.</param>
        public void SendGeneralCalibrationResponse(CtfCalibrationAcknowledgementResponsePage response, byte numberTx = 1)
        {
            LogEvent(string.Format("Sending calibration response message: {0}\n CTF Defined ID: {1}\n ACKed Message: {2}", response.CalibrationID, response.CtfDefinedID, response.CtfAckedMessage));
            pageSender.SendPage(response, false, numberTx);
        }
        #endregion
        #region Receive Message and Page Handlers
        /// <summary>
        /// Handle a receive messages
        /// </summary>
        /// <param name="rxBuffer">Receive Buffer</param>
        internal override void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // The page is declared dynamic so that HandlePage is chosen at run time by the
                // parsed page's actual type. A type with no matching overload throws, and that
                // error is logged by the catch block below.
                dynamic page = dataPageParser.Parse(rxBuffer);
                //Process this page if its a destination we need
                HandlePage(page);
                // Subscribers to DataPageReceived see the page only after HandlePage has run, so
                // an exception thrown in HandlePage skips this notification.
                DataPageReceived(page);
            }
            catch (Exception exp)
            {
                LogEvent("Error: " + exp.Message);
            }
        }

        /// <summary>
        /// Default Calibration messages handler
        /// </summary>
        /// <param name="calPage"></param>
        internal void HandlePage(StandardCalibrationPage calPage)
        {
            LogEvent("Unsupported Calibration Page Received");
            StandardCalibrationPageReceived(calPage);
        }


        /// <summary>
        /// Handle a Calibration Request message and send a response based on the configuration of the
        /// class. If this class is configured for AutoCalibrationResponseEnabled then it puts the current offset
        /// into the response and sends it to the device requesting the offset. 
        /// </summary>
        /// <param name="calRequest"></param>
        internal void HandlePage(GeneralCalibrationRequestPage calRequest)
        {
            LogEvent("General Calibration Request Received (CTF Offset)");
            // Subscribers are notified before the automatic reply is sent. When
            // AutoCalibrationResponseEnabled is false, the handler is expected to send the reply
            // itself.
            GeneralCalibrationRequestPageReceived(calRequest);
            if (AutoCalibrationResponseEnabled)
            {
                CtfCalibrationResponsePage response = new CtfCalibrationResponsePage();
                response.Offset = Offset;
                // The reply is sent once, using the default transmit count.
                SendOffsetCalibrationResponse(response);
            }
        }

        /// <summary>
        /// Handle a Slope Calibration Request message and send a response based on the configuration of the
        /// class. If this class is configured for AutoCalibrationResponseEnabled then it puts the 
        /// CTF Acknowledgement ID (ID received in the Data Page) and the Slope Acknowledgement ID
        /// into the response.
        /// </summary>
        /// <param name="calRequest">CTF Calibration Page (Slope)</param>
        internal void HandlePage(CtfCalibrationSlopeRequestPage calRequest)
        {
            // The received value is in units of 0.1 Nm/Hz and is divided by 10, keeping the tenths.
            // For example, 205 becomes 20.5. Values that come out below 10 or above 204.7 throw in
            // the setter; the exception is logged, and no acknowledgement is sent.
            Slope = calRequest.Slope / 10.0; //Scale to 0.1 Nm/Hz
            LogEvent(string.Format("CTF Calibration Slope Request Received\n Slope: {0} Nm/Hz saved to flash.", Slope));
            CtfCalibrationSlopeRequestPageReceived(calRequest);
            CtfCalibrationSlopeRequest = calRequest;
            if (AutoCalibrationResponseEnabled)
            {
                CtfCalibrationAcknowledgementResponsePage request = new CtfCalibrationAcknowledgementResponsePage();
                request.CtfAckedMessage = BikePower.CtfAckID.Slope;
                SendGeneralCalibrationResponse(request);
            }
        }

        /// <summary>
        /// Handle a Serial Number Calibration Request message and send a response based on the configuration of the
        /// class. If this class is configured for AutoCalibrationResponseEnabled then it puts the 
        /// CTF Acknowledgement ID (ID received in the Data Page) and the Serial Number Acknowledgement ID
        /// into the response.
        /// </summary>
        /// <param name="calRequest">CTF Calibration Page (Serial Number)</param>
        internal void HandlePage(CtfCalibrationSerialNumberRequestPage calRequest)
        {
            SerialNumber = calRequest.SerialNumber;
            LogEvent(string.Format("CTF Calibration Serial Number Request Received\n Serial Number: {0} saved to flash", SerialNumber));
            CtfCalibrationSerialNumberRequestPageReceived(calRequest);
            CtfCalibrationSerialNumberRequest= calRequest;
            if (AutoCalibrationResponseEnabled)
            {
                CtfCalibrationAcknowledgementResponsePage request = new CtfCalibrationAcknowledgementResponsePage();
                request.CtfAckedMessage = BikePower.CtfAckID.SerialNumber;
                SendGeneralCalibrationResponse(request);
            }
        }
        #endregion
        #region Transmit
        /// <summary>
        /// Handle a transmit events: tells the engine to generate new data and encode the data into a transmit buffer
        /// and to send that data to the ANT Channel.
        /// </summary>
        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            double refreshTime;
            if (Cadence != 0.0D)
            {
                // Sets the refresh period to one crank revolution, in milliseconds. At 60 rpm this
                // is 1000 ms, and at 90 rpm it is about 666.7 ms.
                refreshTime = 1000.0D * (60.0D / Cadence);
            }
            else
            {
                // A zero cadence would divide by zero, so a period of ten minutes is used instead,
                // as if the crank had stopped.
                refreshTime = 600000;
            }
            try
            {
                //Create next simulation state
                EventSimulatorEngine.SimulatorResults results = ctfSimulatorEngine.Next(refreshTime);
                UpdateDataContent(results);
                // While calibration replies are queued, they take the transmit slot instead of the
                // main page. The simulation state still advances on every transmit event either
                // way.
                if (pageSender.IsBusy)
                {
                    pageSender.HandleTransmit(eventID);
                }
                else
                {
                    DataPage page = txScheduler.NextPage();
                    byte[] txBuffer = new byte[8];
                    PreEncode();
                    page.Encode(txBuffer);
                    PreSendBroadcast(txBuffer);
                    MasterChannel.SendBroadcastData(txBuffer);
                }
            }
            catch (Exception exp)
            {
                LogEvent("Error: " + exp.Message + exp.StackTrace);
            }
        }

        /// <summary>
        /// Update the Crank Torque Frequency Page Content based on the Elapsed Time and Events
        /// from the Event Driven Simulator
        /// </summary>
        /// <param name="results"></param>
        private void UpdateDataContent(EventSimulatorEngine.SimulatorResults results)
        {
            byte elapsedEvents = (byte)results.ElapsedEvents;
            // Converts milliseconds to units of 1/2000 s. For example, 1000 ms gives 2000. The
            // ushort cast wraps on periods longer than 32.767 s, which includes the 600000 ms
            // period used at zero cadence.
            ushort timeStamp = (ushort)(results.ElapsedTime * 2000.0D / 1000.0D);
            // Frequency is torque times slope, with no conversion of units. At the defaults, 45 ×
            // 20 = 900.
            TorqueFrequency = CrankTorque * Slope;
            ElapsedTime = (timeStamp) * 0.0005; //Resolution 0.0005s
            // This reads the field elapsedTime that was set on the line above. At 60 rpm, (900 +
            // 0) × 1.0 gives 900 ticks for this update.
            TorqueTicks = (ushort)((TorqueFrequency + Offset) * elapsedTime); //Resolution 1/2048Hz
            // The addition wraps at 65536, matching a rolling 16-bit counter.
            TorqueTicksStamp += TorqueTicks;
            CrankTorqueFrequencyMain.CtfEventCount += elapsedEvents;
            CrankTorqueFrequencyMain.TimeStamp += timeStamp;
            // The page carries slope in units of 0.1 Nm/Hz, so 20 is sent as 200. This matches the
            // division by 10 when a slope request is received.
            CrankTorqueFrequencyMain.Slope = (ushort)Math.Round(Slope * 10);
            CrankTorqueFrequencyMain.TorqueTicksStamp = TorqueTicksStamp;
        }
        #endregion
        #region Localized Methods
        /// <summary>
        /// Reset calculations needed to smooth out the subsequent startup.
        /// Note that when using actual sensor data the torque ticks and calculated
        /// power to do get quite big on startup need to use an average or ignore
        /// the first couple broadcasts.
        /// </summary>
        private void ResetCalculations()
        {
            TorqueTicksStamp = 0;
            TorqueTicks = 0;
            TorqueFrequency = 0;
            // Turning the sensor on clears the offset but keeps the saved slope and serial number.
            Offset = 0;
            ElapsedTime = 0;
            //Reset the calibration requests
            CtfCalibrationSerialNumberRequest = null;
            // Only the stored request pages are cleared. The slope and serial number that were
            // applied from them keep their values.
            CtfCalibrationSlopeRequest = null;
        }
        #endregion
    }
}
