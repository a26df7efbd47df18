/*
 * Carries a target-power setting as data page 49: a single 16-bit value in bytes 6 and 7, after
 * the page number and five reserved bytes. Decode reads only those two bytes.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Target Power")]
    public class ControlTargetPowerPage : DataPage
    {
        private UInt16 targetPower;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 49; } }
        [DisplayName("Target Power (0.25W)")]
        public ushort TargetPower
        {
            get
            {
                return targetPower;
            }
            set { Set(ref targetPower, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            // Encode writes GetByte0 then GetByte1, and Decode passes the same two positions to
            // GetUshort in the same order, so the two sides stay matched. With the 0.25 W unit, a
            // raw 1000 stands for 250 W.
            txBuffer[6] = BitManipulation.GetByte0(TargetPower);
            txBuffer[7] = BitManipulation.GetByte1(TargetPower);
        }

        public override void Decode(byte[] rxBuffer)
        {
            TargetPower = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
