/*
 * Runs the hub side of shared-address registration and polling as a four-state machine driven by
 * the caller. On each transmit event, HandleTransmitShared picks the page to broadcast: an
 * address-available page, a busy-acquiring page during a handshake, or a data request to one
 * registered address at a time. A peripheral's request-address page starts a handshake, and its
 * confirm-acquire page adds it to a registry keyed by shared address. PollingSuccess stamps a
 * device with the current polling cycle, and ReclaimAddresses drops devices whose stamp falls too
 * far behind. The registry is guarded by regLock, and the connect and disconnect events report
 * every change to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Controls;
using MelmeTec.Types;
using ANT_Managed_Library;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// A summary of a registered (connected) device
    /// </summary>
    public class RegisteredPeripheralDeviceSummary : BindableObject
    {
        /// <summary>
        /// Filled in by Hub from the request-address and confirm-acquire pages of a completed
        /// handshake.
        /// </summary>
        private UInt32 serialNumber;
        /// <summary>
        /// The serial number of the device that has been assigned an address
        /// </summary>
        [DisplayName("Serial Number")]
        public UInt32 SerialNumber { get { return serialNumber; } set { Set(ref serialNumber, value); } }

        private UInt16 manufacturerID;
        /// <summary>
        /// The ID of the device's manufacturer
        /// </summary>
        [DisplayName("Manufacturer ID")]
        public UInt16 ManufacturerID { get { return manufacturerID; } set { Set(ref manufacturerID, value); } }

        private UInt16 modelNumber;
        /// <summary>
        /// The device's model number
        /// </summary>
        [DisplayName("Model Number")]
        public UInt16 ModelNumber { get { return modelNumber; } set { Set(ref modelNumber, value); } }

        private Byte hardwareRevision;
        /// <summary>
        /// The device's hardware revision
        /// </summary>
        [DisplayName("Hardware Revision")]
        public Byte HardwareRevision { get { return hardwareRevision; } set { Set(ref hardwareRevision, value); } }

        private Byte softwareRevision;
        /// <summary>
        /// The device's software revision
        /// </summary>
        [DisplayName("Software Revision")]
        public Byte SoftwareRevision { get { return softwareRevision; } set { Set(ref softwareRevision, value); } }

        /// <summary>
        /// The capabilities of the device
        /// </summary>
        [DisplayName("Peripheral Device Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public Controls.Controls.PeripheralDeviceCapabilities PeripheralDeviceCapabilities { get; internal set; }

        /// <summary>
        /// The next page to request in this device's polling cycle
        /// </summary>
        internal byte NextPageToRequest { get; set; }

        /// <summary>
        /// The polling cycle index at the time of the last communication with this device
        /// </summary>
        internal UInt64 PollingCycleCount { get; set; }
    }

    /// <summary>
    /// Driven from outside: TurnOn and TurnOff switch it on and off, HandleTransmitShared runs once
    /// per transmit event, and the HandleSharedPage overloads take received pages.
    /// </summary>
    internal class Hub : ILogSource
    {
        /// <summary>
        /// Starts in Off because that is the enum's zero value and the state field is never
        /// explicitly initialised.
        /// </summary>
        private enum HubState
        {
            Off,
            AddressAvailable,
            Handshaking,
            Polling
        }

        internal AddressAvailablePage AddressAvailable = new AddressAvailablePage();

        /// <summary>
        /// Written into NextPageToRequest after an address has had its two polling broadcasts, so
        /// one-off requests from SetNextPageToRequest apply to a single poll only.
        /// </summary>
        internal byte DefaultPollingPage;
        /// <summary>
        /// Page requested on the first poll of a newly registered device.
        /// </summary>
        internal byte InitalPolledPageNumber { get; set; }
        /// <summary>
        /// Counted in broadcasts while at least one device is registered; polling starts on
        /// broadcast AddressAvailableTimeout + 1, which is the 6th with the default of 5.
        /// </summary>
        internal Byte AddressAvailableTimeout = 5;
        /// <summary>
        /// Number of busy-acquiring broadcasts sent without a matching confirm-acquire page before
        /// the handshake is dropped.
        /// </summary>
        internal Byte HandshakingTimeout = 8;
        /// <summary>
        /// Counted in polling cycles rather than broadcasts; see ReclaimAddresses.
        /// </summary>
        internal UInt16 AddressReclaimTimeout = 2;

        #region Events
        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        internal event Action<RequestAddressPage> RequestAddressPageReceived = page => { };

        internal event Action<ConfirmAcquirePage> ConfirmAcquirePageReceived = page => { };

        internal event Action<Byte, RegisteredPeripheralDeviceSummary> NewConnectedPeripheral = (address, summary) => { };

        internal event Action<Byte, RegisteredPeripheralDeviceSummary> DisconnectedPeripheral = (address, summary) => { };

        #endregion

        #region SharedRegistry
        /// <summary>
        /// Sorted so that polling visits addresses in ascending order and so that Keys.Max gives
        /// the highest assigned address.
        /// </summary>
        private readonly SortedDictionary<Byte, RegisteredPeripheralDeviceSummary> sharedRegistry = new SortedDictionary<Byte, RegisteredPeripheralDeviceSummary>();
        private readonly object regLock = new object();
        #endregion

        #region Internal State
        private HubState state;
        private readonly BusyAcquiringPage busyAcquiring = new BusyAcquiringPage();
        private readonly ISender sender;
        private IEnumerator<KeyValuePair<Byte, RegisteredPeripheralDeviceSummary>> pollEnum;
        /// <summary>
        /// Shared counter whose meaning depends on the state: broadcasts since entering
        /// AddressAvailable, broadcasts sent to the current polled address, or handshake
        /// broadcasts. Each state switch resets it.
        /// </summary>
        private Int32 currentMessageCount;
        /// <summary>
        /// Incremented once per polling cycle and compared with each device's PollingCycleCount to
        /// find silent devices.
        /// </summary>
        private ulong currentPollingCycle;

        #region Data used during handshaking
        /// <summary>
        /// Holds the requesting device's manufacturer ID between the request-address and
        /// confirm-acquire pages.
        /// </summary>
        private UInt16 tempManufacturerID;
        #endregion

        public ILogger Log { get; set; }

        /// <summary>
        /// True only in AddressAvailable or Polling, so commands are not relayed during a handshake
        /// or while off.
        /// </summary>
        internal Boolean CanRelayCommands { get { return state == HubState.AddressAvailable || state == HubState.Polling; } }

        #endregion

        internal Hub(ISender sender)
        {
            this.sender = sender;
            // Registration starts enabled; SwitchToAddressesAvailable may turn it off once the
            // address range is used up.
            AddressAvailable.Flags.AddressesAvailable = true;
        }

        internal void TurnOn()
        {
            SwitchToAddressesAvailable();
        }

        internal void TurnOff()
        {
            SwitchToOff();
        }

        /// <summary>
        /// Unknown addresses are ignored.
        /// </summary>
        internal void SetNextPageToRequest(Byte sharedAddress, Byte pageNumber)
        {
            lock(regLock)
            {
                if (sharedRegistry.ContainsKey(sharedAddress))
                {
                    sharedRegistry[sharedAddress].NextPageToRequest = pageNumber;
                }
            }
        }

        /// <summary>
        /// Marks the device as heard from in the current cycle, which keeps ReclaimAddresses from
        /// removing it.
        /// </summary>
        internal void PollingSuccess(Byte sharedAddress)
        {
            lock(regLock)
            {
                if (sharedRegistry.ContainsKey(sharedAddress))
                {
                    sharedRegistry[sharedAddress].PollingCycleCount = currentPollingCycle;
                }
            }
        }

        internal void HandleTransmitShared(ANT_Managed_Library.ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                DataPage broadcastDataPage = AddressAvailable;

                // If this block switches to Polling, the Polling block below runs in the same
                // call, so the first request goes out on this very broadcast.
                if (state == HubState.AddressAvailable)
                {
                    broadcastDataPage = AddressAvailable;
                    if (sharedRegistry.Count != 0)
                    {
                        currentMessageCount++;
                        if (currentMessageCount == AddressAvailableTimeout + 1)
                        {
                            SwitchToPolling();
                        }
                    }
                }

                if (state == HubState.Polling)
                {
                    // Built fresh for each broadcast; it asks for one response without
                    // acknowledgement.
                    RequestDataSharedPage requestPage = new RequestDataSharedPage();

                    Byte sharedAddress;
                    lock (regLock)
                    {
                        sharedAddress = pollEnum.Current.Key;
                        requestPage.SharedAddress = sharedAddress;
                        requestPage.RequestedPageNumber = sharedRegistry[sharedAddress].NextPageToRequest;
                    }
                    requestPage.RequestedNumberTx = 1;
                    requestPage.UseAck = false;
                    broadcastDataPage = requestPage;

                    currentMessageCount++;
                    // Each address is polled on two consecutive broadcasts. The second one still
                    // carries this address's request, even though the enumerator moves on here.
                    if (currentMessageCount == 2)
                    {
                        LogEvent(String.Format("Polling shared address {0} for page {1}", pollEnum.Current.Key, requestPage.RequestedPageNumber));
                        sharedRegistry[requestPage.SharedAddress].NextPageToRequest = DefaultPollingPage;
                        // At the end of the registry, the hub either goes back to offering
                        // addresses between cycles or, with registration off, starts the next
                        // polling cycle directly.
                        if (!pollEnum.MoveNext())
                        {
                            if (AddressAvailable.Flags.AddressesAvailable)
                            {
                                SwitchToAddressesAvailable();
                            }
                            else
                            {
                                SwitchToPolling();
                            }
                        }
                        currentMessageCount = 0;
                    }
                }
                else if (state == HubState.Handshaking)
                {
                    broadcastDataPage = busyAcquiring;
                    currentMessageCount++;
                    if (currentMessageCount == HandshakingTimeout)
                    {
                        LogEvent("Timeout!!! No confirm acquire response received from slave.");
                        SwitchToAddressesAvailable();
                    }
                }

                // Encoded after any state switch above, so the page chosen before the switch is
                // the one that goes out.
                Byte[] message = new Byte[8];
                broadcastDataPage.Encode(message);
                sender.SendBroadcastData(message);
            }
            catch(Exception e)
            {
                // If an exception is thrown before SendBroadcastData, nothing is broadcast for
                // this event.
                LogEvent("Error: " + e.Message);
            }
        }

        internal void HandleSharedPage(RequestAddressPage page)
        {
            LogEvent(String.Format("Received request address message from device {0}, Mfg {1}", page.SerialNumber, page.ManufacturerID));
            // Raised before the state checks, so subscribers see every request, including ignored
            // ones.
            RequestAddressPageReceived(page);

            if (state != HubState.AddressAvailable)
            {
                LogEvent(String.Format("Incorrect state {0}, ignoring request", state));
                return;
            }

            if (!AddressAvailable.Flags.AddressesAvailable)
            {
                LogEvent("Registration disabled, ignoring request");
                return;
            }

            // The serial number is carried in the busy-acquiring broadcasts, which lets the
            // requesting device recognise its handshake.
            busyAcquiring.SerialNumber = page.SerialNumber;
            tempManufacturerID = page.ManufacturerID;

            SwitchToHandshaking();
        }

        internal void HandleSharedPage(ConfirmAcquirePage page)
        {
            LogEvent("Received confirm acquire page");
            ConfirmAcquirePageReceived(page);

            if (state != HubState.Handshaking)
            {
                LogEvent(String.Format("Incorrect state {0}, ignoring request", state));
                return;
            }

            // Only the low byte can be compared; for a serial of 0x12345678 the cast gives 0x78,
            // so the page must carry 0x78.
            if (page.SerialNumberLsb != (Byte)busyAcquiring.SerialNumber)
            {
                LogEvent(String.Format("Response is from the wrong device, expected {0}, but got {1}. Ignoring.",
                    (Byte)busyAcquiring.SerialNumber, page.SerialNumberLsb));
                return;
            }

            /*
             * Create device summary and add it to the registry
             * I'm going to add this manually since we need to
             * synchronize the areas where it can be accessed.
             */
            RegisteredPeripheralDeviceSummary newDeviceSummary = new RegisteredPeripheralDeviceSummary();

            newDeviceSummary.SerialNumber = busyAcquiring.SerialNumber;
            newDeviceSummary.ManufacturerID = tempManufacturerID;
            newDeviceSummary.ModelNumber = page.ModelNumber;
            newDeviceSummary.HardwareRevision = page.HardwareRevision;
            newDeviceSummary.SoftwareRevision = page.SoftwareRevision;
            newDeviceSummary.PeripheralDeviceCapabilities = page.PeripheralDeviceCapabilities;
            // Stamped with the current cycle so the next reclaim pass does not remove the device
            // before it is polled.
            newDeviceSummary.PollingCycleCount = currentPollingCycle;
            newDeviceSummary.NextPageToRequest = InitalPolledPageNumber;

            lock (regLock)
            {
                /*
                 * We need to check for this device already existing in our
                 * registry, and remove it if it does (althought new
                 * shared address in cases where the device resets and
                 * acquires a different shared address
                 */

                try
                {
                    // First throws InvalidOperationException when nothing matches, and the empty
                    // catch below treats that as "not registered yet". A device identified by
                    // serial and manufacturer loses its old address before it gets the new one.
                    var alreadyExistingDevice = sharedRegistry.First(kvp => kvp.Value.SerialNumber == busyAcquiring.SerialNumber && kvp.Value.ManufacturerID == tempManufacturerID);

                    sharedRegistry.Remove(alreadyExistingDevice.Key);
                    DisconnectedPeripheral(alreadyExistingDevice.Key, alreadyExistingDevice.Value);
                    LogEvent(String.Format("Peripheral device {0} was already registered, assigning new address",
                        alreadyExistingDevice.Value.SerialNumber));
                }
                catch (InvalidOperationException) { }

                sharedRegistry.Add(busyAcquiring.NextAddress, newDeviceSummary);
            }

            LogEvent(String.Format("Peripheral device {0} connected, assigned address {1}", newDeviceSummary.SerialNumber, busyAcquiring.NextAddress));
            NewConnectedPeripheral(busyAcquiring.NextAddress, newDeviceSummary);
            // Computes the next free address from the updated registry and returns to broadcasting
            // address availability.
            SwitchToAddressesAvailable();
        }

        internal void HandleSharedPage(SetSlaveAddressSharedPage page)
        {
        }

        private void SwitchToOff()
        {
            if (state == HubState.Off)
            {
                return;
            }

            // Registration opens again for the next TurnOn.
            sharedRegistry.Clear();
            // Registration opens again for the next TurnOn.
            AddressAvailable.Flags.AddressesAvailable = true;

            state = HubState.Off;

            LogEvent("Hub Functionality Off");
        }

        private void SwitchToAddressesAvailable()
        {
            if (state == HubState.AddressAvailable)
            {
                return;
            }

            // With an empty registry the first address is 1. Otherwise the next one is the highest
            // key plus one; for keys {1, 2, 5} that is 6, and gaps are not reused.
            if (sharedRegistry.Count < 253 && AddressAvailable.Flags.AddressesAvailable)
            {
                if (sharedRegistry.Count == 0)
                {
                    busyAcquiring.NextAddress = 1;
                }
                else
                {
                    Byte max = sharedRegistry.Keys.Max();
                    if (max < 253)
                    {
                        busyAcquiring.NextAddress = (Byte)(max + 1);
                    }
                    else
                    {
                        // Once the highest address is 253, registration stays off until
                        // SwitchToOff empties the registry.
                        AddressAvailable.Flags.AddressesAvailable = false;
                    }
                }
            }
            else
            {
                AddressAvailable.Flags.AddressesAvailable = false;
            }

            // Clear tempManufacturer ID
            tempManufacturerID = 0;
            // Clears the handshake data so that a later confirm-acquire page cannot match an
            // abandoned request.
            busyAcquiring.SerialNumber = 0;

            currentMessageCount = 0;
            state = HubState.AddressAvailable;
            LogEvent("Addresses available...");
        }

        private void SwitchToHandshaking()
        {
            // Handshakes can start only from AddressAvailable, which
            // HandleSharedPage(RequestAddressPage) has already checked.
            if (state != HubState.AddressAvailable)
            {
                LogEvent("Invalid state transition");
                return;
            }

            currentMessageCount = 0;
            state = HubState.Handshaking;

            LogEvent("Assigning address...");
        }

        private void SwitchToPolling()
        {
            if (state != HubState.AddressAvailable && state != HubState.Polling)
            {
                LogEvent("Invalid state transition");
                return;
            }

            // Runs before the cycle counter is incremented, so it uses the number of the cycle
            // that just ended.
            ReclaimAddresses();

            if (sharedRegistry.Count == 0)
            {
                LogEvent("No peripheral devices are registered.");
                // When every device has been reclaimed, the hub goes back to offering addresses
                // instead of polling an empty registry.
                SwitchToAddressesAvailable();
                return;
            }

            currentPollingCycle++;
            currentMessageCount = 0;
            lock (regLock)
            {
                pollEnum = sharedRegistry.GetEnumerator();
                // A new enumerator starts before its first entry, so MoveNext is needed to make
                // Current valid for the first request; the registry is known to be non-empty here.
                pollEnum.MoveNext();
            }

            state = HubState.Polling;

            LogEvent("Polling...");
        }

        private void LogEvent(String printString)
        {
            // Reads Log once, so the null check and the call use the same logger.
            ILogger logger = Log;
            if (logger != null)
                logger.LogEvent(printString);
        }

        private void ReclaimAddresses()
        {
            List<Byte> directoriesToRemove = new List<Byte>();

            lock (regLock)
            {
                foreach (var kvp in sharedRegistry)
                {
                    // The first test keeps the unsigned subtraction from wrapping. With a timeout
                    // of 2 and current cycle 5, a device last stamped in cycle 3 is removed (3 <=
                    // 3), while one stamped in cycle 4 stays.
                    if (currentPollingCycle >= AddressReclaimTimeout
                        && kvp.Value.PollingCycleCount <= currentPollingCycle - AddressReclaimTimeout)
                    {
                        DisconnectedPeripheral(kvp.Key, kvp.Value);
                        directoriesToRemove.Add(kvp.Key);
                        LogEvent(String.Format("Peripheral device with shared address {0} timed out", kvp.Key));
                    }
                }

                // Keys are removed after the loop because removing entries from a SortedDictionary
                // while enumerating it throws.
                foreach (Byte kvp in directoriesToRemove)
                {
                    sharedRegistry.Remove(kvp);
                }
            }
        }
    }
}
