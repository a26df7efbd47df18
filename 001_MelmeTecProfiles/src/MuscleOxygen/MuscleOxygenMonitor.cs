/*
 * Simulates a muscle oxygen sensor on an ANT channel. The constructor builds a 0x10 data page with
 * a one-second measurement interval and makes it the transmit scheduler's main page. An event
 * simulator engine, started and stopped together with the base channel, advances that page's event
 * count whenever UpdateDataContent runs. Data page requests go through the base requestee, and
 * ANT-FS requests are allowed only while the page reports ANT-FS support.
 */
using System;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.MuscleOxygen
{
    [ProfileInformation(Version = "1.0", Icon = "MuscleOxygenIcon132.png")]
    [DisplayName("Muscle Oxygen Monitor")]
    public class MuscleOxygenMonitor : BaseOxygenSensor
    {
        #region Variables

        #endregion

        #region Properties

        /// <summary>
        /// Gets object representing 0x10 page
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Muscle Oxygen Data Page")]
        [ExpandableObject]
        public MuscleOxygenDataPage MuscleOxygenData { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Counts simulated measurement events between UpdateDataContent calls, and runs only
        /// between TurnOn and TurnOff.
        /// </summary>
        private readonly EventSimulatorEngine muscleOxygenSimulatorEngine;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="channel">Ant Channel</param>
        /// <param name="network">Ant Network to listen for events on</param>
        public MuscleOxygenMonitor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            MuscleOxygenData = new MuscleOxygenDataPage();           
            MuscleOxygenData.Notifications.UtcTimeRequired = false;
            MuscleOxygenData.Capabilities.AntFsSupported = false;
            MuscleOxygenData.Capabilities.CurrentMeasurementInterval = MuscleOxygen.MeasurementInterval.OneSecond;
            MuscleOxygenData.EventCount = 0x14;
            this.TxScheduler.SetMainPage(this.MuscleOxygenData);

            this.muscleOxygenSimulatorEngine = new EventSimulatorEngine();
        }

        /// <summary>
        /// Binds an ANT channel with network key set and configured parameters and learn events
        /// </summary>
        public override void TurnOn()
        {
            base.TurnOn();
            this.muscleOxygenSimulatorEngine.Start();
        }
        /// <summary>
        /// Releases ANT channel and cleans up resources
        /// </summary>
        public override void TurnOff()
        {
            base.TurnOff();
            this.muscleOxygenSimulatorEngine.Stop();
        }

        /// <summary>
        /// Updates the event count according to the measurement interval
        /// </summary>
        internal override void UpdateDataContent()
        {
            double sampleDelta = 0;

            // Converts the advertised interval into milliseconds per sample, for example OneSecond
            // gives 1000. An interval not listed here leaves sampleDelta at 0 when it is passed to
            // Next.
            switch(this.MuscleOxygenData.Capabilities.CurrentMeasurementInterval)
            {
                 case MuscleOxygen.MeasurementInterval.QuarterSecond:
                     sampleDelta = 250;
                     break;
                case MuscleOxygen.MeasurementInterval.HalfSecond:
                    sampleDelta = 500;
                     break;
                case MuscleOxygen.MeasurementInterval.OneSecond:
                    sampleDelta = 1000;
                     break;
                case MuscleOxygen.MeasurementInterval.TwoSeconds:
                    sampleDelta = 2000;
                     break;
            }

            // Increase event count according to number of measurements since last interval
            EventSimulatorEngine.SimulatorResults simulatorResults = this.muscleOxygenSimulatorEngine.Next(sampleDelta);
            // For an integer count, the byte cast keeps only the low 8 bits, so 300 elapsed events
            // would add 44.
            byte elapsedEvents = (byte)simulatorResults.ElapsedEvents;
            this.MuscleOxygenData.EventCount += elapsedEvents;

        }
        #endregion

        internal override void HandlePage(RequestDataPage request)
        {
            // Set before HandleRequest so that an ANT-FS request reflects the page's current
            // capability, including any change made since the last request.
            this.Requestee.AntfsRequestEnabled = this.MuscleOxygenData.Capabilities.AntFsSupported;

            // Call user hooks
            this.OnRequestDataPageReceived(request);

            // Send response page
            DataPage page = this.Requestee.HandleRequest(request);
            // A null result means the requestee produced no page, so nothing is sent.
            if (page != null)
            {
                // Acknowledged messaging and the transmission count come from the request itself.
                // The fourth argument is true only for an acknowledged request whose transmission
                // count is zero.
                this.PageSender.SendPage(page, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
            }
        }

        /// <summary>
        /// Later 0x10 pages built from MuscleOxygenData report that UTC time is no longer required.
        /// </summary>
        internal override void ClearUtcTimeRequiredFlag()
        {
            this.MuscleOxygenData.Notifications.UtcTimeRequired = false;
        }
        }


}
