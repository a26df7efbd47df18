/*
 * Holds one page's cadence, instantaneous speed and sensor status, and packs them into or unpacks
 * them from an 8-byte buffer. Encode writes the page number into byte 0. It splits cadence across
 * byte 3 and the high nibble of byte 4, splits speed across the low nibble of byte 4 and byte 5,
 * and packs the four Status fields as 2-bit groups in byte 7. Decode reverses this and ignores
 * bytes 0–2 and 6, which CaloriesPage reuses.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    public class BaseDataPage : DataPage
    {
        #region General Container Items

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => (byte)StrideBasedSpeedDistance.DefinedPages.BaseData;

        [DisplayName("Status")]
        [ExpandableObject] public StrideBasedSpeedDistance.Status Status { get; internal set; }

        #endregion

        #region Variable Items

        private ushort cadence;
        [DisplayName("Cadence (1/16 spm)")]
        // ReSharper disable once ConvertToAutoProperty
        public ushort Cadence
        {
            get => cadence;
            set => Set(ref cadence, value);
        }

        private ushort instantaneousSpeed;

        [DisplayName("Instantaneous Speed (1/256 m/s)")]
        // ReSharper disable once ConvertToAutoProperty
        public ushort InstantaneousSpeed
        {
            get => instantaneousSpeed;
            set => Set(ref instantaneousSpeed, value);
        }
        #endregion

        #region Constructors

        public BaseDataPage()
        {
            // Created here because Status has only an internal setter and Decode writes into its
            // fields, which would fail on a null Status.
            Status = new StrideBasedSpeedDistance.Status();
        }

        #endregion

        #region Base implementations

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            // Cadence is a 12-bit value split 8+4. For example, 1000 gives byte 3 = 62 and a high
            // nibble of 8, and Decode rebuilds 8 + 62*16 = 1000. Above 4095, the byte cast keeps
            // only the low 8 bits of Cadence/16.
            txBuffer[3] = (byte)(Cadence / 16);
            // ReSharper disable once PossibleLossOfFraction
            BitManipulation.SetHighNibble(ref txBuffer[4], (byte)(Cadence % 16));
            // Speed's upper 4 bits share byte 4 with cadence's low nibble. For example, 770 gives
            // a nibble of 3 and byte 5 = 2, decoded as 2 + 3*256 = 770.
            BitManipulation.SetLowNibble(ref txBuffer[4], (byte)(InstantaneousSpeed / 256));
            txBuffer[5] = (byte)(InstantaneousSpeed % 256);
            txBuffer[6] = ReservedOnes;
            BitManipulation.SetBits(ref txBuffer[7], 6, 7, (byte)Status.Location);
            BitManipulation.SetBits(ref txBuffer[7], 4, 5, (byte)Status.Battery);
            BitManipulation.SetBits(ref txBuffer[7], 2, 3, (byte)Status.Health);
            BitManipulation.SetBits(ref txBuffer[7], 0, 1, (byte)Status.State);
        }

        public override void Decode(byte[] rxBuffer)
        {
            Cadence = (ushort)(BitManipulation.GetHighNibble(rxBuffer[4]) + rxBuffer[3]*16);
            InstantaneousSpeed = (ushort)(rxBuffer[5] + BitManipulation.GetLowNibble(rxBuffer[4])*256);
            Status.Location = (StrideBasedSpeedDistance.SdmLocation)BitManipulation.GetBits(rxBuffer[7], 6, 7);
            Status.Battery = (StrideBasedSpeedDistance.BatteryStatus)BitManipulation.GetBits(rxBuffer[7], 4, 5);
            Status.Health = (StrideBasedSpeedDistance.SdmHealth)BitManipulation.GetBits(rxBuffer[7], 2, 3);
            Status.State = (StrideBasedSpeedDistance.UseState)BitManipulation.GetBits(rxBuffer[7], 0, 1);
        }

        #endregion
    }
}
