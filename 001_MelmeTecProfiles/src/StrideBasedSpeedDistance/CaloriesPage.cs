/*
 * Extends the base page with a one-byte kilocalorie count carried in byte 6, which the base page
 * otherwise fills with reserved ones.
 */
using System.ComponentModel;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    [DisplayName("Calories")]
    public class CaloriesPage : BaseDataPage
    {
        #region General Container Items
        [DisplayName("Data Page Number")] public override byte DataPageNumber => (byte)StrideBasedSpeedDistance.DefinedPages.Calories;

        #endregion

        #region Variable Items

        private byte calories;

        [DisplayName("Calories (kcal)")]
        public byte Calories
        {
            get => calories;
            set => Set(ref calories, value);
        }

        #endregion
        #region Base Implementations

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            // Must follow base.Encode, which writes ReservedOnes into byte 6; reversing the order
            // would send reserved ones instead of the count.
            txBuffer[6] = Calories;
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            Calories = rxBuffer[6];
        }

        #endregion
    }
}
