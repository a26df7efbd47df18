/*
 * Provides the controller-side handling shared by remotes that control more than one peripheral.
 * The constructor registers seven peripheral page types with PageParser. Each matching HandlePage
 * override stores the latest page in a Reported property, logs its shared address and raises the
 * matching event. Audio and video update pages are registered too, but their handlers are empty.
 * SendDataPageRequestToPeripheral sends a caller-built RequestDataPage through PageSender.
 */
using MelmeTec.Profiles.Common;
using MelmeTec.Types;
using System;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Base remote control profile for when you want to control more then 1 device.
    /// </summary>
    public abstract class BaseManyRemoteControl : BaseRemoteControl
    {
        /// <summary>
        /// Each reported backing field holds the most recent page of its type and stays null until
        /// that page is first received, since nothing in the constructor sets them.
        /// </summary>
        private PeripheralWarningsPage reportedPeripheralWarnings;
        
        /// <summary>
        /// Warning information about the peripheral being controlled.
        /// </summary>
        [DisplayName("Reported Warnings")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralWarningsPage ReportedPeripheralWarnings
        {
            get { return reportedPeripheralWarnings; }
            // The private setter means only code in this class, namely the HandlePage overrides,
            // can replace the reported page.
            private set { Set(ref reportedPeripheralWarnings, value); }
        }

        private PeripheralConnectionStatusPage reportedPeripheralConnectionStatus;
        
        /// <summary>
        /// Reports the connection status of the peripheral being controlled.
        /// </summary>
        [DisplayName("Reported Connection Status")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralConnectionStatusPage ReportedPeripheralConnectionStatus
        {
            get { return reportedPeripheralConnectionStatus; }
            private set { Set(ref reportedPeripheralConnectionStatus, value); }
        }

        private PeripheralDeviceInformationPage reportedPeripheralDeviceInformation;
        
        /// <summary>
        /// The <see cref="PeripheralDeviceInformationPage"/> that is being reported.
        /// </summary>
        [DisplayName("Reported Peripheral Device Information")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralDeviceInformationPage ReportedPeripheralDeviceInformation
        {
            get { return reportedPeripheralDeviceInformation; }
            private set { Set(ref reportedPeripheralDeviceInformation, value); }
        }

        private PeripheralDeviceIdPage reportedPeripheralDeviceID;

        /// <summary>
        /// The <see cref="PeripheralDeviceIdPage"/> that is being reported.
        /// </summary>
        [DisplayName("Reported Peripheral Device ID")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralDeviceIdPage ReportedPeripheralDeviceID
        {
            get { return reportedPeripheralDeviceID; }
            private set { Set(ref reportedPeripheralDeviceID, value); }
        }

        private PeripheralDeviceCapabilitiesPage reportedPeripheralDeviceCapabilities;

        /// <summary>
        /// The <see cref="PeripheralDeviceCapabilitiesPage"/> that is being reported.
        /// </summary>
        [DisplayName("Reported Peripheral Device Capabilities")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralDeviceCapabilitiesPage ReportedPeripheralDeviceCapabilities
        {
            get { return reportedPeripheralDeviceCapabilities; }
            private set { Set(ref reportedPeripheralDeviceCapabilities, value); }
        }

        /// <summary>
        /// Every event starts with an empty delegate, so the handlers raise them without null
        /// checks even when nothing is subscribed.
        /// </summary>
        public event Action<PeripheralWarningsPage> PeripheralWarningsPageReceived = delegate { };
        public event Action<PeripheralDeviceInformationPage> PeripheralDeviceInformationPageReceived = delegate { };
        public event Action<PeripheralDeviceIdPage> PeripheralDeviceIdPageReceived = delegate { };
        public event Action<PeripheralDeviceCapabilitiesPage> PeripheralDeviceCapabilitiesPageReceived = delegate { };
        public event Action<PeripheralConnectionStatusPage> PeripheralConnectionStatusPageReceived = delegate { };

        /// <summary>
        /// Creats a new instance of Base Many Remote Control using the specified <see cref="ANT_Managed_Library.ANT_Channel"/>
        /// and <see cref="MelmeTec.Types.Network"/>.
        /// </summary>
        public BaseManyRemoteControl(
            ANT_Managed_Library.ANT_Channel channel,
            Network network)
            : base(channel, network)
        {
            // Each page type added here pairs with a HandlePage override below; these
            // registrations run after the base constructor has finished.
            PageParser.AddPage(new PeripheralWarningsPage());
            PageParser.AddPage(new PeripheralDeviceInformationPage());
            PageParser.AddPage(new PeripheralDeviceIdPage());
            PageParser.AddPage(new PeripheralDeviceCapabilitiesPage());
            PageParser.AddPage(new PeripheralConnectionStatusPage());
            // The audio and video update pages are registered as well, but their overrides below
            // do nothing, so these pages produce no log, stored state or event.
            PageParser.AddPage(new PeripheralAudioUpdatePage());
            PageParser.AddPage(new PeripheralVideoUpdatePage());
        }
        
        /// <summary>
        /// Sends a data page request to a specific peripheral.
        /// </summary>
        /// <param name="requestPage">The page containing data about the page being requested.</param>
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "DescriptorByte1", 1)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 58)]
        public void SendDataPageRequestToPeripheral(RequestDataPage requestPage)
        {            
            // The request is logged by its requested page number and sent unchanged; this method
            // does not validate or alter any of its fields.
            LogEvent(string.Format("Requesting page {0}", requestPage.RequestedPageNumber));
            PageSender.SendPage(requestPage, true, 8, true);
        }

        /// <summary>
        /// Received video update pages end here with no effect, as do audio update pages in the
        /// next override.
        /// </summary>
        internal override void HandlePage(PeripheralVideoUpdatePage page)
        { }

        internal override void HandlePage(PeripheralAudioUpdatePage page)
        { }

        internal override void HandlePage(PeripheralWarningsPage page)
        {
            // The reported property is updated before the event is raised, so subscribers that
            // read ReportedPeripheralWarnings see the page they were handed.
            ReportedPeripheralWarnings = page;
            LogEvent(string.Format(
                "Received Reported Peripheral Warnings Page: Shared Address: {0}", page.SharedAddress));
            PeripheralWarningsPageReceived(page);
        }

        internal override void HandlePage(PeripheralDeviceInformationPage page)
        {
            // Each later page of this type overwrites the previous one; no history is kept.
            ReportedPeripheralDeviceInformation = page;
            LogEvent(string.Format(
                "Received Reported Peripheral Device Information Page: Shared Address: {0}", page.SharedAddress));
            PeripheralDeviceInformationPageReceived(page);
        }

        internal override void HandlePage(PeripheralDeviceIdPage page)
        {
            ReportedPeripheralDeviceID = page;
            // The log shows only the shared address; a page whose SharedAddress is 3 logs "Shared
            // Address: 3" and none of its other fields.
            LogEvent(string.Format(
                "Received Reported Peripheral Device ID Page: Shared Address: {0}", page.SharedAddress));
            PeripheralDeviceIdPageReceived(page);
        }

        internal override void HandlePage(PeripheralDeviceCapabilitiesPage page)
        {
            // Same order as the other handlers: store, log, then raise
            // PeripheralDeviceCapabilitiesPageReceived.
            ReportedPeripheralDeviceCapabilities = page;
            LogEvent(string.Format(
                "Received Reported Peripheral Device Capabilities Page: Shared Address: {0}", page.SharedAddress));
            PeripheralDeviceCapabilitiesPageReceived(page);
        }

        internal override void HandlePage(PeripheralConnectionStatusPage page)
        {
            // The reported connection status always reflects the most recently received page,
            // whatever shared address it carries.
            ReportedPeripheralConnectionStatus = page;
            LogEvent(string.Format(
                "Received Reported Peripheral Connection Status Page: Shared Address: {0}", page.SharedAddress));
            PeripheralConnectionStatusPageReceived(page);
        }
    }
}
