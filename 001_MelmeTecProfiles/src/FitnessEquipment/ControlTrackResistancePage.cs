/*
 * Carries the track settings of data page 51: a 16-bit grade in bytes 5–6 and a rolling-resistance
 * coefficient in byte 7, after the page number and four reserved bytes. Decode reads back only
 * bytes 5 to 7, so the page number and the reserved bytes of a received buffer have no effect.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Track Resistance")]
    public class ControlTrackResistancePage : DataPage
    {
        private UInt16 grade;
        private byte rollingResistanceCoefficient;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 51; } }
        /// <summary>
        /// Kept as an unsigned raw value with no offset or scaling applied here. Any conversion to
        /// a percentage or to a signed grade is left to the code that reads it.
        /// </summary>
        [DisplayName("Grade (0.01%)")]
        public ushort Grade
        {
            get
            {
                return grade;
            }
            set { Set(ref grade, value); }
        }
        [DisplayName("Rolling Resistance Coefficient (0.00005)")]
        public byte RollingResistanceCoefficient
        {
            get
            {
                return rollingResistanceCoefficient;
            }
            set { Set(ref rollingResistanceCoefficient, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = BitManipulation.GetByte0(Grade);
            txBuffer[6] = BitManipulation.GetByte1(Grade);
            txBuffer[7] = RollingResistanceCoefficient;
        }

        public override void Decode(byte[] rxBuffer)
        {
            Grade = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            RollingResistanceCoefficient = rxBuffer[7];
        }
    }
}
