/*
 * Defines four Glucose data pages, each mapping its properties onto an eight-byte buffer. Encode
 * always writes the page number into byte 0. Decode never reads byte 0 and starts at the first
 * field the page uses. Multi-byte values are split with GetByte0 to GetByte3 and rebuilt with
 * GetUshort or GetUint in the same byte order, so an encode followed by a decode gives back the
 * same value. Decode assigns through the properties, so each decoded field raises a change
 * notification through Set. ValidationRules adds range and enum messages to the caller's error
 * list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Glucose
{
    #region Hash Value Validation Response
    /// <summary>
    /// Page 0x05 carries a 16-bit display identifier in bytes 5 and 6 and a one-byte response ID in
    /// byte 7. Bytes 1 to 4 are padding.
    /// </summary>
    [DisplayName("Hash Value Validation Response")]
    public class HashValueValidationResponsePage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x05; } }
        [DisplayName("Display Identifier")] public UInt16 DisplayIdentifier { get { return displayIdentifier; } set { Set(ref displayIdentifier, value, "DisplayIdentifier"); } }
        [DisplayName("Response ID")] public Glucose.ResponseID ResponseID { get { return responseID; } set { Set(ref responseID, value, "ResponseID"); } }

        /// <summary>
        /// Stays 1234 until it is set or decoded.
        /// </summary>
        UInt16 displayIdentifier = 1234;
        Glucose.ResponseID responseID;


        public HashValueValidationResponsePage()
            : base()
        {
            // A new page starts out reporting an incorrect transmitter ID until a caller or Decode
            // changes it.
            responseID = Glucose.ResponseID.IncorrectTransmitterID;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Bytes 1 to 4 hold ReservedOnes on encode, and Decode ignores them.
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = ReservedOnes;
            txBuffer[5] = BitManipulation.GetByte0(displayIdentifier);
            txBuffer[6] = BitManipulation.GetByte1(displayIdentifier);
            txBuffer[7] = (byte)responseID;
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Only bytes 5 to 7 are read, so a buffer whose byte 0 or padding differs from what
            // Encode writes still decodes.
            DisplayIdentifier = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // The raw byte is cast straight to the enum, so undefined values are accepted here.
            // They are only reported by ValidationRules.
            ResponseID = (Glucose.ResponseID)rxBuffer[7];
        }

        protected override void ValidationRules(List<string> errors)
        {
            // Appends whatever ValidateEnum returns for the current ResponseID.
            errors.Add(Validation.ValidateEnum<Glucose.ResponseID>(ResponseID));
        }
    }
    #endregion
    #region Prior Glucose Data
    /// <summary>
    /// Page 0x06 holds a prior-measurement selector in byte 1, a 32-bit timestamp in bytes 2 to 5,
    /// and a concentration in byte 6 plus the low nibble of byte 7. Byte 7 also carries the rate of
    /// change and an inverted stability flag.
    /// </summary>
    [DisplayName("Prior Glucose Data")]
    public class PriorGlucoseDataPage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x06; } }
        [DisplayName("Number Of Prior Measurement")] public Glucose.NumberOfPriorMeasurement NumberOfPriorMeasurement
        { get { return numberOfPriorMeasurement; } set { Set(ref numberOfPriorMeasurement, value, "NumberOfPriorMeasurement"); } }
        [DisplayName("Timestamp")] public Timestamp Timestamp
        {
            get { return timestamp; }
            set { Set(ref timestamp, value, "Timestamp"); }
        }
        /// <summary>
        /// Like the other properties, this setter goes through Set, so changes to
        /// Concentration raise a change notification.
        /// </summary>
        [DisplayName("Concentration")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObjectAttribute]
        public UInt16 Concentration
        {
            get { return concentration; }
            set { Set(ref concentration, value, "Concentration"); }
        }
        [DisplayName("Rate of Change")]
        public Glucose.RateOfChange RateOfChange { get { return rateOfChange; } set { Set(ref rateOfChange, value, "RateOfChange"); } }
        [DisplayName("Is Rate of Change Stable")]
        public bool IsRateOfChangeStable { get { return isRateOfChangeStable; } set { Set(ref isRateOfChangeStable, value, "IsRateOfChangeStable"); } }

        Glucose.NumberOfPriorMeasurement numberOfPriorMeasurement;
        Timestamp timestamp;
        UInt16 concentration;
        Glucose.RateOfChange rateOfChange;
        bool isRateOfChangeStable;

        public PriorGlucoseDataPage()
            : base()
        {

            // Defaults are the time of construction, zero concentration, an unavailable rate of
            // change and a stable flag. Only RateOfChange is set through its property.
            numberOfPriorMeasurement = Glucose.NumberOfPriorMeasurement.PriorMeasurement;
            timestamp = Timestamp.Now();
            concentration = 0;
            this.RateOfChange = Glucose.RateOfChange.Unavailable;
            this.isRateOfChangeStable = true;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = (byte)numberOfPriorMeasurement;
            // The timestamp's 32-bit value is spread across bytes 2 to 5, and Decode rebuilds it
            // from the same four bytes.
            txBuffer[2] = BitManipulation.GetByte0(timestamp.Value);
            txBuffer[3] = BitManipulation.GetByte1(timestamp.Value);
            txBuffer[4] = BitManipulation.GetByte2(timestamp.Value);
            txBuffer[5] = BitManipulation.GetByte3(timestamp.Value);
            // The concentration is split across bytes 6 and 7. For example, 0x0ABC puts 0xBC in
            // byte 6 and 0x0A into the low nibble of byte 7. Decode reads back only that nibble,
            // so any bits above the nibble are not carried.
            txBuffer[6] = BitManipulation.GetByte0(concentration);
            BitManipulation.SetLowNibble(ref txBuffer[7], BitManipulation.GetByte1(concentration));
            // The rate of change goes in bits 4 to 6 of byte 7, beside the concentration nibble
            // and bit 7. These three writes touch separate bits of the same byte.
            BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)rateOfChange);
            // The flag is stored inverted: a set bit 7 means the rate is not stable. Decode
            // negates it again, so true round-trips to true.
            BitManipulation.SetBit(ref txBuffer[7], 7, !isRateOfChangeStable);
        }

        public override void Decode(byte[] rxBuffer)
        {
            NumberOfPriorMeasurement = (Glucose.NumberOfPriorMeasurement)rxBuffer[1];
            Timestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[2], rxBuffer[3], rxBuffer[4], rxBuffer[5]));
            Concentration = BitManipulation.GetUshort(rxBuffer[6], BitManipulation.GetLowNibble(rxBuffer[7]));
            RateOfChange = (Glucose.RateOfChange)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            IsRateOfChangeStable = !BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
    #endregion
    #region Request State Change
    /// <summary>
    /// Page 0x10 carries the RF channel, the channel period, the requested state and a 32-bit hash
    /// value in bytes 4 to 7.
    /// </summary>
    [DisplayName("Request State Change")]
    public class RequestStateChangePage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x10; } }
        [DisplayName("RF Channel Frequency")] public byte RfChannelFrequency { get { return rfChannelFrequency; } set { Set(ref rfChannelFrequency, value, "RfChannelFrequency"); } }
        [DisplayName("Channel Period")] public byte ChannelPeriod { get { return channelPeriod; } set { Set(ref channelPeriod, value, "ChannelPeriod"); } }
        [DisplayName("Requested State")] public Glucose.RequestedState RequestedState { get { return requestedState; } set { Set(ref requestedState, value, "RequestedState"); } }
        [DisplayName("Hash Value")] public UInt32 HashValue { get { return hashValue; } set { Set(ref hashValue, value, "HashValue"); } }

        /// <summary>
        /// These default to the Glucose beacon constants. ValidationRules exempts exactly these
        /// values from its checks.
        /// </summary>
        Byte rfChannelFrequency = Glucose.DefaultBeaconFrequency;
        Byte channelPeriod = Glucose.DefaultBeaconPeriod;
        Glucose.RequestedState requestedState;
        UInt32 hashValue;

        public RequestStateChangePage()
            : base()
        {
            // A new request asks for the Beacon state unless it is changed.
            requestedState = Glucose.RequestedState.Beacon;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = rfChannelFrequency;
            txBuffer[2] = channelPeriod;
            txBuffer[3] = (byte)requestedState;
            // The hash is written low byte first, as GetByte0 through GetByte3, and Decode passes
            // bytes 4 to 7 to GetUint in the same order.
            txBuffer[4] = BitManipulation.GetByte0(hashValue);
            txBuffer[5] = BitManipulation.GetByte1(hashValue);
            txBuffer[6] = BitManipulation.GetByte2(hashValue);
            txBuffer[7] = BitManipulation.GetByte3(hashValue);
        }

        public override void Decode(byte[] rxBuffer)
        {
            RfChannelFrequency = rxBuffer[1];
            ChannelPeriod = rxBuffer[2];
            RequestedState = (Glucose.RequestedState)rxBuffer[3];
            HashValue = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }

        protected override void ValidationRules(List<string> errors)
        {
            // The default frequency skips the range check. Any other value must fall between 3 and
            // 80, so a channel of 2 adds a message while the default adds none.
            if (RfChannelFrequency != Glucose.DefaultBeaconFrequency)
            {
                errors.Add(Validation.ValidateRange<int>(RfChannelFrequency, 3, 80));
            }
            // The raw byte is checked against the Glucose.ChannelPeriod enum only when it differs
            // from the default beacon period.
            if (ChannelPeriod != Glucose.DefaultBeaconPeriod)
            {
                errors.Add(Validation.ValidateEnum<Glucose.ChannelPeriod>(ChannelPeriod));
            }
            // RequestedState is always checked, whatever the other fields hold.
            errors.Add(Validation.ValidateEnum<Glucose.RequestedState>(RequestedState));
        }
    }
    #endregion
    #region Validate Hash Value
    /// <summary>
    /// Page 0x13 sends a display identifier in bytes 2 and 3 and a 32-bit hash in bytes 4 to 7.
    /// Byte 1 is padding.
    /// </summary>
    [DisplayName("Validate Hash Value")]
    public class ValidateHashValuePage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x13; } }
        [DisplayName("Display Identifier")] public UInt16 DisplayIdentifier { get { return displayIdentifier; } set { Set(ref displayIdentifier, value, "DisplayIdentifier"); } }
        [DisplayName("Hash Value")] public UInt32 HashValue { get { return hashValue; } set { Set(ref hashValue, value, "HashValue"); } }

        /// <summary>
        /// Stays 1234 until it is set or decoded, the same starting value used by the response
        /// page.
        /// </summary>
        UInt16 displayIdentifier = 1234;
        UInt32 hashValue;

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = BitManipulation.GetByte0(displayIdentifier);
            txBuffer[3] = BitManipulation.GetByte1(displayIdentifier);
            txBuffer[4] = BitManipulation.GetByte0(hashValue);
            txBuffer[5] = BitManipulation.GetByte1(hashValue);
            txBuffer[6] = BitManipulation.GetByte2(hashValue);
            txBuffer[7] = BitManipulation.GetByte3(hashValue);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Byte 1 is skipped. Only the identifier and hash bytes are read.
            DisplayIdentifier = BitManipulation.GetUshort(rxBuffer[2],rxBuffer[3]);
            // This assigns through the property, so decoding a new hash value raises a change
            // notification for HashValue.
            HashValue = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
    #endregion
}
