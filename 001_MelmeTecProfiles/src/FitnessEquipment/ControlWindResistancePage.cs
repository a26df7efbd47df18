/*
 * Carries the wind settings of data page 50 as three single-byte raw values in bytes 5, 6 and 7:
 * the wind-resistance coefficient, the wind speed and the drafting factor. Encode puts the page
 * number in byte 0 and the reserved value in bytes 1–4. Decode reads only bytes 5 to 7 and does
 * not check the page number.
 */
using MelmeTec.Profiles.Components;
using System.ComponentModel;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Wind Resistance")]
    public class ControlWindResistancePage : DataPage
    {
        private byte windResistanceCoefficient;
        private byte windSpeed;
        private byte draftingFactor;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 50; } }
        [DisplayName("Wind Resistance Coefficient (0.01kg/m)")]
        public byte WindResistanceCoefficient
        {
            get
            {
                return windResistanceCoefficient;
            }
            set { Set(ref windResistanceCoefficient, value); }
        }
        /// <summary>
        /// Held as an unsigned byte with no offset applied, so 0 to 255 passes through as it is.
        /// Any signed or offset reading of the wind speed is up to the caller.
        /// </summary>
        [DisplayName("Wind Speed (km/hr)")]
        public byte WindSpeed
        {
            get
            {
                return windSpeed;
            }
            set { Set(ref windSpeed, value); }
        }
        [DisplayName("Drafting Factor  (0.01)")]
        public byte DraftingFactor
        {
            get
            {
                return draftingFactor;
            }
            set { Set(ref draftingFactor, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = WindResistanceCoefficient;
            txBuffer[6] = WindSpeed;
            txBuffer[7] = DraftingFactor;
        }

        public override void Decode(byte[] rxBuffer)
        {
            WindResistanceCoefficient = rxBuffer[5];
            WindSpeed = rxBuffer[6];
            DraftingFactor = rxBuffer[7];
        }
    }
}
