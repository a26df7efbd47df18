using System;

using System.ComponentModel;

using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;

using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Sends the device information to the host and indicates the available addresses for a new peripheral device
    /// </summary>
    public class AddressAvailablePage : SharedDataPage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AddressAvailablePage()
        {
            // 0xFF is the shared address these address-assignment pages use for a peripheral that
            // has no address yet.
            SharedAddress = 0xFF;
            Capabilities = new HubCapabilities();
            Flags = new HubFlags();
        }

        /// <summary>
        /// Data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 32; }
        }

        /// <summary>
        /// Command capabilities of the hub
        /// </summary>
        [DisplayName("Hub Capabilities")]
        [ExpandableObject()]
        public HubCapabilities Capabilities { get; internal set; }
                
        private byte backOffRange = 10; //Backing off range value

        /// <summary>
        /// If a peripheral device attempts to check in, the hub will assert the wait flag. If the wait flag is seen, the peripheral device is required to wait between the minimum and maximum duration of the back off range to retry the device check in request.
        /// </summary>
        [DisplayName("Back Off Range")]
        public byte BackOffRange
        {
            get { return backOffRange; }
            set { Set(ref backOffRange, value); }
        }
        
        private byte dataTimeout = Controls.InfiniteDataTimeout; //Default to an Infinite length

        /// <summary>
        /// Duration that an unattended peripheral device can pair and wait for the hub to be ready to receive new page checkins. The hub should delete the pending peripheral data once the data timeout expires. A specified peripheral device can send an "Addresses Request"an unlimited number of times as long as the request is sent nine minutes before the timeout occurs
        /// </summary>
        [DisplayName("Data Timeout")]
        public byte DataTimeout
        {
            get { return dataTimeout; }
            set { Set(ref dataTimeout, value); }
        }

        /// <summary>
        /// Hub’s flags
        /// </summary>
        [DisplayName("Flags")]
        [ExpandableObject()]
        public HubFlags Flags { get; internal set; }
        
        private HubChannelPeriod channelPeriod = HubChannelPeriod.FourHz; //Use HubChannelPeriod for your devices current communication rate 

        /// <summary>
        /// Remote device’s channel message rate
        /// </summary>
        [DisplayName("Channel Period")]
        public HubChannelPeriod ChannelPeriod
        {
            get { return channelPeriod; }
            internal set { Set(ref channelPeriod, value); }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* Shared Page Preamble */
            txBuffer[0] = SharedAddress;
            // Shared pages put the shared address in byte 0 and the page number in byte 1, which
            // is the reverse of the peripheral pages.
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedOnes;

            // The device type is reserved and goes in the low nibble. The channel period enum
            // value takes the high nibble, so its value must fit in 4 bits.
            BitManipulation.SetLowNibble(ref txBuffer[3], ReservedOnes); //Device type reserved
            BitManipulation.SetHighNibble(ref txBuffer[3], (byte)ChannelPeriod); //Current channel update rate

            txBuffer[4] = ReservedZeroes; //Byte 4 reserved
            // Byte 4 is cleared first, so only bits 0 and 5 can be set.
            BitManipulation.SetBit(ref txBuffer[4], 0, Capabilities.AudioControlSupported); //Command capabilities of the device
            BitManipulation.SetBit(ref txBuffer[4], 5, Capabilities.VideoControlSupported); //Command capabilities of the device
            txBuffer[5] = BackOffRange;
            txBuffer[6] = DataTimeout;
            txBuffer[7] = ReservedZeroes; //Byte 7 reserved
            // Bit 0 of byte 7 is the only flag sent. The other bits stay at the reserved zero
            // value.
            BitManipulation.SetBit(ref txBuffer[7], 0, Flags.AddressesAvailable); //Addresses Available
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[0];
            ChannelPeriod = (HubChannelPeriod)BitManipulation.GetHighNibble(rxBuffer[3]); //Current channel update rate
            Capabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[4], 0); //Command capabilities of the device
            Capabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[4], 5); //Command capabilities of the device
            BackOffRange = rxBuffer[5];
            DataTimeout = rxBuffer[6];
            Flags.AddressesAvailable = BitManipulation.GetBoolean(rxBuffer[7], 0); //Addresses Available
        }
    }
}
