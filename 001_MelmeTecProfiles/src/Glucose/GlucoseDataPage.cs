using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.Glucose
{
    /// <summary>
    /// Class representing the Glucose Data page.
    ///
    /// Supplemental data column: Channel Id | Measurement Timestamp | Glucose Concentration (mg/dL) | High
    /// user-defined limit | Low user-defined limit | Below 55 mg/dL | Rising alert | Falling alert | Unused |
    /// Rate of change (mg/dL/min) | Estimated value flag
    /// </summary> 
    [DisplayName("Current Glucose Data")]
    public class GlucoseDataPage : DataPage
    {
        /// <summary>Initializes a new Glucose Data page with default values.</summary>
        public GlucoseDataPage()
        {
            // Status must be non-null, because Encode reads its flags and Decode writes into it.
            status = new Glucose.Status();
            timestamp = Types.Timestamp.Now();
            concentration = (ushort)Glucose.Concentration.Uninitialized;
            rateOfChange = Glucose.RateOfChange.Unavailable;
            isRateOfChangeStable = true;
        }

        /// <summary>This is the page number. For example, this is 1 for the Glucose Data page.</summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return (byte)Glucose.DefinedPages.GlucoseData; } }

        private Glucose.Status status;
        /// <summary>Status of current reading.</summary>
        [ExpandableObject]
        [DisplayName("Status")]
        public Glucose.Status Status
        {
            get { return status; }
            set
            {
                status = value;
            }
        }

        private Timestamp timestamp;
        /// <summary>32-bit counter representing the time in 32 bit counter in seconds since Sep 1, 1989 00:00 UTC.</summary>
        [DisplayName("Timestamp (s)")]
        public Timestamp Timestamp
        {
            get { return timestamp; }
            set
            {
                Set(ref timestamp, value);
            }
        }

        private ushort concentration;
        /// <summary>Current concentration.</summary>
        [DisplayName("Concentration (mg/dL)")]
        [ExpandableObject]
        public ushort Concentration
        {
            get { return concentration; }
            set
            {
                Set(ref concentration, value);
            }
        }

        private Glucose.RateOfChange rateOfChange;
        /// <summary>Rate of change in Glucose Concentration measurement.</summary>
        [DisplayName("Rate of Change")]
        public Glucose.RateOfChange RateOfChange
        {
            get { return rateOfChange; }
            set
            {
                Set(ref rateOfChange, value);
            }
        }

        private bool isRateOfChangeStable;
        /// <summary>True if the rate of change in Glucose Concentration measurement is stable.</summary>
        [DisplayName("Is Rate of Change Stable")]
        public bool IsRateOfChangeStable
        {
            get { return isRateOfChangeStable; }
            set
            {
                Set(ref isRateOfChangeStable, value);
            }
        }

        /// <summary>Puts the stuff from the class into buffer.</summary>
        /// <param name="txBuffer">txBuffer The buffer to encode the given Glucose Data Page data into.</param>
        public override void Encode(byte[] txBuffer)
        {
            // Layout of the 8-byte message: byte 0 is the page number, byte 1 the status flags,
            // bytes 2-5 the timestamp (least significant byte first), and bytes 6-7 the 12-bit
            // concentration, rate of change and stability bit.
            txBuffer[0] = DataPageNumber; /*constant*/
            BitManipulation.SetBit(ref txBuffer[1], 0, status.HighAlert); 
            BitManipulation.SetBit(ref txBuffer[1], 1, status.LowAlert);
            BitManipulation.SetBit(ref txBuffer[1], 2, status.Below55);
            BitManipulation.SetBit(ref txBuffer[1], 3, status.RisingAlert);
            BitManipulation.SetBit(ref txBuffer[1], 4, status.FallingAlert);
            BitManipulation.SetBit(ref txBuffer[1], 5, status.RequestFurtherError);
            BitManipulation.SetBit(ref txBuffer[1], 6, status.RequestFurtherStatus);
            // Bit 7 of byte 1 is always cleared, whatever the buffer held before.
            BitManipulation.SetBit(ref txBuffer[1], 7, false);
            txBuffer[2] = timestamp.Value.GetByte0(); /*timestamp bits 0-7*/
            txBuffer[3] = timestamp.Value.GetByte1(); /*timestamp bits 8-15*/
            txBuffer[4] = timestamp.Value.GetByte2(); /*timestamp bits 16-23*/
            txBuffer[5] = timestamp.Value.GetByte3(); /*timestamp bits 24-31*/
            // Only 12 bits of concentration are sent, the low 8 bits here and bits 8-11 in byte 7.
            // Values above 4095 lose their high bits. For example, 4100 (0x1004) is sent as 4.
            txBuffer[6] = ((uint)concentration).GetByte0();
            BitManipulation.SetLowNibble(ref txBuffer[7], ((uint)concentration).GetByte1().GetLowNibble()); //concentration bits 8-11
            // Rate of change fills bits 4-6 of byte 7. Its values 0-7 fit in those three bits.
            BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)rateOfChange);
            // The bit is set when the rate is not stable, so a stable reading sends 0.
            BitManipulation.SetBit(ref txBuffer[7], 7, !isRateOfChangeStable);
        }

        /// <summary>Puts the stuff from the buffer into the class.</summary>
        /// <param name="rxBuffer">The buffer containing the data page</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Decode writes through the Status property, so a Status object assigned by the caller
            // receives the flags in place.
            Status.HighAlert = rxBuffer[1].GetBoolean(0);
            Status.LowAlert = rxBuffer[1].GetBoolean(1);
            Status.Below55 = rxBuffer[1].GetBoolean(2);
            Status.RisingAlert = rxBuffer[1].GetBoolean(3);
            Status.FallingAlert = rxBuffer[1].GetBoolean(4);
            Status.RequestFurtherError = rxBuffer[1].GetBoolean(5);
            Status.RequestFurtherStatus = rxBuffer[1].GetBoolean(6);
            // Rebuilds the 32-bit timestamp from bytes 2-5, with byte 2 as the least significant
            // byte.
            Timestamp = new Timestamp(rxBuffer[2].GetUint(rxBuffer[3], rxBuffer[4], rxBuffer[5])); //timestamp
            // Byte 6 gives bits 0-7 and the low nibble of byte 7 gives bits 8-11, so the result is
            // at most 4095.
            Concentration = rxBuffer[6].GetUshort(rxBuffer[7].GetLowNibble());
            RateOfChange = (Glucose.RateOfChange)rxBuffer[7].GetBits(4, 6);
            IsRateOfChangeStable = !rxBuffer[7].GetBoolean(7);
        }
    }
}
