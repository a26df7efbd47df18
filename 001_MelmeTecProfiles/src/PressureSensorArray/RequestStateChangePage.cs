using MelmeTec.Profiles.Components;
using System.Collections.Generic;
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.PressureSensorArray
{
    /// <summary>
    /// Page 16 carries the beacon channel, beacon period, target state and a 4-byte hash in a fixed
    /// 8-byte layout, one byte per field up to byte 3.
    /// </summary>
    [DisplayName("Request State Change")]
    public class RequestStateChangePage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 16; } }

        byte rfChannelFrequency = PressureSensorArray.DefaultBeaconFrequency;
        /// <summary>
        /// Bits 0:6 of byte 1
        /// Valid range: 3 to 80.  “This specifies the channel
        /// frequency on which the Sensor Array should
        /// expect the Display Device beacon. Nominal an
        /// offset from 2400 MHz.” (Differential Pressure
        /// Sensor RF Interface: Rev. 1.0)
        /// </summary>
        [DisplayName("RF Channel Frequency")]
        public byte RfChannelFrequency
        {
            get { return rfChannelFrequency; }
            set { Set(ref rfChannelFrequency, value); }
        }

        byte channelPeriod = PressureSensorArray.DefaultBeaconPeriod;
        /// <summary>
        /// Byte 2
        /// “This specifies the channel period on which the
        /// Sensor Array expects the Display Device
        /// beacon.” (Differential Pressure Sensor RF
        /// Interface: Rev. 1.0)
        /// </summary>
        [DisplayName("Channel Period")]
        public byte ChannelPeriod
        {
            get { return channelPeriod; }
            set { Set(ref channelPeriod, value); }
        }

        PressureSensorArray.RequestedState requestedState;
        /// <summary>
        /// Byte 3
        /// </summary>
        [DisplayName("Requested State")]
        public PressureSensorArray.RequestedState RequestedState
        {
            get { return requestedState; }
            set { Set(ref requestedState, value); }
        }

        uint hashValue = 0;
        /// <summary>
        /// Bytes 4-7
        /// “This is a 4-byte hash used to verify the transfer
        /// of profile-specific data in security critical
        /// commands such as Execute Requested State
        /// Change command; below.” (Differential Pressure
        /// Sensor RF Interface: Rev. 1.0)
        /// It is a CRC (little-endian) with the seed value
        /// being the concatenation of the first 3 bytes of
        /// the page and the 4-byte displayIdentifier.  
        /// </summary>
        [DisplayName("Hash Value")]
        public uint HashValue
        {
            get { return hashValue; }
            set { Set(ref hashValue, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // The whole byte is written, so bit 7 of byte 1 carries whatever bit 7 of the property
            // holds; values in the 3 to 80 range leave it clear.
            txBuffer[1] = rfChannelFrequency;
            txBuffer[2] = channelPeriod;
            txBuffer[3] = (byte)requestedState;
            // The hash goes out least significant byte first, so 0x11223344 is sent as 44 33 22 11
            // in bytes 4 to 7.
            txBuffer[4] = hashValue.GetByte0();
            txBuffer[5] = hashValue.GetByte1();
            txBuffer[6] = hashValue.GetByte2();
            txBuffer[7] = hashValue.GetByte3();

        }

        /// <summary>
        /// Byte 0 is not read back; the page number is fixed by the type, so the caller must
        /// already have chosen this page from it.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            RfChannelFrequency = rxBuffer[1];
            ChannelPeriod = rxBuffer[2];
            // The cast accepts any byte, including values outside the enum; such values are
            // reported only by ValidationRules.
            RequestedState = (PressureSensorArray.RequestedState)rxBuffer[3];
            HashValue = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }

        protected override void ValidationRules(List<string> errors)
        {
            // The default beacon frequency is exempt from the 3 to 80 check so a page still
            // carrying the defaults passes validation.
            if (RfChannelFrequency != PressureSensorArray.DefaultBeaconFrequency)  // because RF Channel Frequency is invalid during Scan State
                errors.Add(Validation.ValidateRange<int>(RfChannelFrequency, 3, 80));
            // The period byte is checked against the ChannelPeriod enum rather than a numeric
            // range, and the default is again exempt.
            if (ChannelPeriod != PressureSensorArray.DefaultBeaconPeriod) // because Channel Period is invalid during Scan State
                errors.Add(Validation.ValidateEnum<PressureSensorArray.ChannelPeriod>(ChannelPeriod));
            errors.Add(Validation.ValidateEnum<PressureSensorArray.RequestedState>(RequestedState));                        
        }
    }
}
