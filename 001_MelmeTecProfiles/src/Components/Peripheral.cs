/*
 * Runs the peripheral side of registering for an address on a shared channel, as a state machine
 * over one shared slave channel and one page sender. Three things move it between states: hub
 * pages passed to the two HandleSharedPage overloads, completion callbacks from the sender, and
 * one one-shot timer. The steps are: search for a free address, request one, wait for the hub to
 * name an address for this serial number, confirm it, then keep it while pings keep arriving.
 * Failed sends, serial mismatches and timeouts return to searching; turning off, or a data timeout
 * with CloseOnDataTimeout set, ends in Off instead.
 */
using System;
using System.Linq;
using System.Timers;
using MelmeTec;
using MelmeTec.Profiles.Controls;
using static MelmeTec.Profiles.Controls.Controls;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
    internal class Peripheral : BindableObject, ILogSource
    {
        public ILogger Log { get; set; }

        internal event Action<AddressAvailablePage> AddressAvailablePageReceived = (param) => { };
        internal event Action<BusyAcquiringPage> BusyAcquiringPageReceived = (param) => { };
        internal event Action AddressSet = () => { };
        internal event Action AddressLost = () => { };
        internal event Action HandshakingAttemptFailed = () => { };

        /// <summary>
        /// In seconds; each registration step multiplies it by 1000 when arming the timer, so a
        /// change takes effect at the next step.
        /// </summary>
        internal int RegistrationTimeout = 1;


        /// <summary>
        /// Passed to the sender for the confirm page, where the address request passes 1; if that
        /// send reports failure the handshake starts again from searching.
        /// </summary>
        internal byte ConfirmAcquireRetries = 4;

        internal byte SoftwareRevision = 1;
        internal uint SerialNumber = 1;
        internal byte HardwareRevision = 1;
        internal ushort ManufacturerIdentification = 15;
        internal ushort ModelNumber = 33669;

        internal PeripheralDeviceCapabilities Capabilities = new PeripheralDeviceCapabilities();


        /// <summary>
        /// True only while an address is held; turning off or any timeout clears it.
        /// </summary>
        internal bool IsPollable { get { return state == PeripheralState.AddressSet; } }


        SharedAntSlave<ushort> sharedChannel;
        PageSenderSlave sender;


        enum PeripheralState
        {
            Off,
            SearchingForAddress,
            RequestingAddress,
            WaitingForConfirm,
            ConfirmingAddress,
            AddressSet
        }

        //normally dataTimeout is controlled by the slave. But this is useful to disable it. It will require the log to reset the channel
        internal bool CloseOnDataTimeout = false;

        PeripheralState state = PeripheralState.Off;

        /// <summary>
        /// Address the hub named in a BusyAcquiringPage for this serial number; it becomes
        /// SharedAddress only after the confirm page is sent successfully.
        /// </summary>
        byte tentativeAddress;

        byte sharedAddress;
        /// <summary>
        /// Every switch that writes this also pushes it to the channel, except SwitchToOff, which
        /// closes the channel instead.
        /// </summary>
        internal byte SharedAddress { get { return sharedAddress; } set { Set(ref sharedAddress, value); } }

        /// <summary>
        /// maxBackOff is copied from each address-available page seen while searching; backOff
        /// counts how many more such pages to skip before requesting.
        /// </summary>
        byte maxBackOff = 0, backOff = 0;
        /// <summary>
        /// The previous and latest AddressesAvailable flags, kept so a change from unavailable to
        /// available can be detected.
        /// </summary>
        bool addressAvailableOld = false;
        bool addressAvailableCurrent = false;
        /// <summary>
        /// One timer for every phase: registration timeout while handshaking, data timeout once the
        /// address is set; TimerExpired tells them apart by the state.
        /// </summary>
        Timer timeoutTimer;
        /// <summary>
        /// In the hub's units; ResetDataTimeout turns it into a timer interval.
        /// </summary>
        byte dataTimeout = MinimumDataTimeout;

        Random randBackOff = new Random();

        //make the constructor internal so that a peripheral object can only be created by the broadcast slave
        internal Peripheral(SharedAntSlave<ushort> sharedChannel, PageSenderSlave sender)
        {
            this.sharedChannel = sharedChannel;
            this.sender = sender;

            timeoutTimer = new Timer();
            timeoutTimer.Interval = RegistrationTimeout * 1000;
            timeoutTimer.Elapsed += TimerExpired;
            // With AutoReset off, each Start gives at most one expiry; every switch sets Interval
            // again before starting.
            timeoutTimer.AutoReset = false;
        }

        internal void TurnOn()
        {
            // Calls while already on are ignored; leaving Off this way also opens the channel.
            if (state == PeripheralState.Off)
            {
                SwitchToSearchingForAddress();
            }
        }

        internal void TurnOff()
        {
            SwitchToOff();
        }

        internal void HandlePing()
        {
            // Pings that arrive before an address is held leave the registration timer alone.
            if (state != PeripheralState.AddressSet) return;

            // Stop followed by ResetDataTimeout restarts the full window, so pings arriving faster
            // than the timeout keep the address.
            timeoutTimer.Stop();
            ResetDataTimeout();
        }

        internal void HandleSharedPage(AddressAvailablePage page)
        {
            // The flag history shifts on every page, whatever the state, so the edge check in
            // SwitchToSearchingForAddress sees the latest two pages.
            addressAvailableOld = addressAvailableCurrent;
            addressAvailableCurrent = page.Flags.AddressesAvailable;

            if (state == PeripheralState.SearchingForAddress)
            {
                //The hub gets released into a 4hz channel period. Therefore we should follow suite switch immediately. We must however check if the channel period requested is standard.
                //This ignores other channel periods together because current hubs dont support other channel periods anyway.
                if (page.ChannelPeriod != HubChannelPeriod.FourHz)
                {
                    LogEvent(string.Format("Hub is using non standard channel period: {0}. Changing channel parameters accordingly.", page.ChannelPeriod));
                    // While searching, this runs again for each page that reports a non-standard
                    // period.
                    sharedChannel.SetChannelPeriod(HubChannelPeriodMapping[page.ChannelPeriod]);
                }

                if (page.Flags.AddressesAvailable)
                {
                    maxBackOff = page.BackOffRange;
                    
                    //this essentially means that we try to execute the switch only when the backoff timer runs out.
                    if (backOff == 0)
                    {
                        // The data timeout is taken from the page that triggers the request. With
                        // backOff 2, the first two pages only count down and the third sends the
                        // request.
                        dataTimeout = page.DataTimeout;
                        SwitchToRequestingAddress();
                    }
                    else backOff--;

                }
            }

            // Raised for every page, after the state handling and whatever the state.
            AddressAvailablePageReceived(page);
            LogEvent(string.Format("Address Available:{0}", addressAvailableCurrent));
        }

        internal void HandleSharedPage(BusyAcquiringPage page)
        {
            BusyAcquiringPageReceived(page);

            //the only time theres action based on the busy acquire page is waiting for confirm
            if (state == PeripheralState.WaitingForConfirm)
            {
                // A page naming any other serial number ends this attempt and starts a new search
                // with a fresh back-off.
                if (page.SerialNumber == SerialNumber)
                {
                    tentativeAddress = page.NextAddress;
                    SwitchToConfirmingAddress();
                }
                else
                {
                    LogEvent(string.Format("Serial number mismatch, expected {0} but got {1}", SerialNumber, page.SerialNumber));
                    HandshakingAttemptFailed();
                    SwitchToSearchingForAddress();
                }


            }


        }

        private void SwitchToOff()
        {
            if (state == PeripheralState.Off) return;

            // AddressLost fires only when leaving an address that was held.
            if (state == PeripheralState.AddressSet) AddressLost();

            // A zero back-off makes the first address-available page after turning on send a
            // request at once.
            backOff = 0;

            timeoutTimer.Stop();
            SharedAddress = AcquiringSharedAddress;
            state = PeripheralState.Off;
            // Closed only once Off, so the channel's Closed report finds the peripheral off
            // already.
            sharedChannel.Close();

            LogEvent("Device Off");
        }

        private void SwitchToSearchingForAddress()
        {

            // In every state except Off a new back-off is drawn from 0 to maxBackOff minus one,
            // and both branches do the same; Random.Next gives 0 when maxBackOff is 0. From Off
            // the channel is opened and backOff keeps the 0 that SwitchToOff left.
            if ((state != PeripheralState.Off) && (addressAvailableCurrent && (!addressAvailableOld))) backOff = (byte)randBackOff.Next(0, maxBackOff);
            else if (state == PeripheralState.Off) sharedChannel.Open(); //Open the channel if it was off
            else backOff = (byte)randBackOff.Next(0, maxBackOff);

            if (state == PeripheralState.AddressSet) AddressLost();


            timeoutTimer.Stop();
            SharedAddress = AcquiringSharedAddress;
            sharedChannel.SetSharedAddress(SharedAddress);
            // Falls back to the minimum until an address-available page supplies a new value.
            dataTimeout = MinimumDataTimeout;
            state = PeripheralState.SearchingForAddress;

            LogEvent("Searching for Address...");
        }


        private void SwitchToRequestingAddress()
        {
            // Once out of SearchingForAddress, further address-available pages no longer trigger
            // requests.
            state = PeripheralState.RequestingAddress;

            LogEvent("Requesting address...");

            RequestAddressPage requestPage = new RequestAddressPage();
            requestPage.SerialNumber = SerialNumber;
            requestPage.ManufacturerID = ManufacturerIdentification;

            // The registration timeout runs while the send is in progress; if it expires first,
            // TimerExpired returns to searching.
            timeoutTimer.Interval = RegistrationTimeout * 1000;
            timeoutTimer.Start();
            sender.SendPage(requestPage, true, 1, true, true, (bool success) =>
            {
                if (success) SwitchToWaitingForConfirm();
                else
                {
                    LogEvent("Failed to send Request Address");
                    HandshakingAttemptFailed();
                    SwitchToSearchingForAddress();
                }
            }
                );

        }

        private void SwitchToWaitingForConfirm()
        {
            timeoutTimer.Stop();
            // The channel holds the confirming shared address until the hub's reply arrives or the
            // timer expires.
            SharedAddress = ConfirmingSharedAddress;
            sharedChannel.SetSharedAddress(SharedAddress);
            state = PeripheralState.WaitingForConfirm;

            LogEvent("Waiting for confirmation...");

            timeoutTimer.Interval = RegistrationTimeout * 1000;
            timeoutTimer.Start();
        }

        private void SwitchToConfirmingAddress()
        {
            timeoutTimer.Stop();

            state = PeripheralState.ConfirmingAddress;
            LogEvent("Confirming Address");

            ConfirmAcquirePage confirmPage = new ConfirmAcquirePage();
            // The cast keeps only the low byte: SerialNumber 0x12345678 sends 0x78.
            confirmPage.SerialNumberLsb = (byte)SerialNumber;
            confirmPage.ModelNumber = ModelNumber;
            confirmPage.HardwareRevision = HardwareRevision;
            confirmPage.SoftwareRevision = SoftwareRevision;
            confirmPage.PeripheralDeviceCapabilities = Capabilities;

            timeoutTimer.Interval = RegistrationTimeout * 1000;
            timeoutTimer.Start();

            sender.SendPage(confirmPage, true, ConfirmAcquireRetries, true, true, (bool success) =>
                                {
                                    if (success) SwitchToAddressSet();
                                    else
                                    {
                                        LogEvent("Confirm Acquire retries exceeded");
                                        HandshakingAttemptFailed();
                                        SwitchToSearchingForAddress();
                                    }
                                }
                            );
        }

        private void SwitchToAddressSet()
        {
            timeoutTimer.Stop();
            SharedAddress = tentativeAddress;
            sharedChannel.SetSharedAddress(SharedAddress);
            // AddressSet is raised before the state changes, so a handler that reads IsPollable
            // still sees false.
            AddressSet();
            state = PeripheralState.AddressSet;

            LogEvent("Address set");
            // Starts the data-timeout window that pings must keep restarting.
            ResetDataTimeout();
        }

        private void ResetDataTimeout()
        {
            // For the infinite value no timer is started, and the earlier Stop leaves none
            // running, so the address is held until TurnOff.
            if (dataTimeout != InfiniteDataTimeout)
            {
                if (dataTimeout == 0) dataTimeout = MinimumDataTimeout;
                // For example, a dataTimeout of 5 gives an interval of 10000 ms.
                timeoutTimer.Interval = dataTimeout * 2000;
                timeoutTimer.Start();
            }
        }




        private void TimerExpired(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (state != PeripheralState.AddressSet)
            {

                LogEvent("Registration timeout expired!!!");
                //we failed to confirm so just keep searching
                SwitchToSearchingForAddress();
            }
            else
            {
                //timed out out since we didnt receive pages from the slave fast enough.
                LogEvent("Data timeout expired!!!");
                //this should only be set to false for testing purposes
                if (CloseOnDataTimeout) SwitchToOff();
                else SwitchToSearchingForAddress();
            }
        }



        private void LogEvent(string printString)
        {
            // Log is read once, so a Log set to null between the check and the call cannot throw.
            var log = Log;
            if (log != null) log.LogEvent(printString);
        }



    }


}
