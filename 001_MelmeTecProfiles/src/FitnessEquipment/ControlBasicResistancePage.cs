/*
 * Carries a single total-resistance value as data page 48. Encode puts the page number in byte 0,
 * fills bytes 1–6 with the reserved value and writes the resistance to byte 7; Decode reads byte 7
 * alone.
 */
using MelmeTec.Profiles.Components;
using System.ComponentModel;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Basic Resistance")]
    public class ControlBasicResistancePage : DataPage
    {
        private byte totalResistance;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 48; } }
        [DisplayName("Total Resistance (0.5%)")]
        public byte TotalResistance
        {
            get
            {
                return totalResistance;
            }
            set { Set(ref totalResistance, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Bytes 1 to 6 carry no data and are sent as reserved ones.
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            txBuffer[6] = DataPage.ReservedOnes;
            // The value is stored as the raw byte. With the 0.5% unit in its display name, a raw
            // 200 stands for 100%.
            txBuffer[7] = TotalResistance;

        }

        public override void Decode(byte[] rxBuffer)
        {
            TotalResistance = rxBuffer[7];
        }
    }
}
