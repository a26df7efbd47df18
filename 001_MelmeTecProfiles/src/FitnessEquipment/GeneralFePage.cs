/*
 * Models the general fitness-equipment page (number 0x10): equipment type, elapsed time, distance,
 * speed, heart rate and a status byte, converted to and from a byte buffer. Encode fills bytes 0
 * to 6 directly and builds byte 7 from the state, the heart-rate source and two single-bit flags.
 * Decode reads bytes 1 to 7 back into the properties and into the Capabilities object.
 * Capabilities is created in the constructor because both methods write or read its flags
 * directly.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using System;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Utils;
    using System.ComponentModel;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    public class GeneralFePage : DataPage
    {
        public GeneralFePage()
        {
            this.Capabilities = new FitnessEquipment.GeneralFeCapabilities();
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x10; }
        }

        private FitnessEquipment.FeType equipmentType = default(FitnessEquipment.FeType);
        [DisplayName("Equipment Type")]
        public FitnessEquipment.FeType EquipmentType
        {
            get { return equipmentType; }
            set { Set(ref equipmentType, value, "EquipmentType"); }
        }

        private byte elapsedTime = default(byte);
        /// <summary>
        /// Counts in 0.25 s units in one byte, so it covers 0 to 63.75 s (255 × 0.25); longer times
        /// have to wrap to fit.
        /// </summary>
        [DisplayName("Elapsed Time (0.25s)")]
        public byte ElapsedTime
        {
            get { return elapsedTime; }
            set { Set(ref elapsedTime, value, "ElapsedTime"); }
        }

        private byte distanceTraveled = default(byte);
        /// <summary>
        /// Whole metres in one byte, 0 to 255.
        /// </summary>
        [DisplayName("Distance Traveled (m)")]
        public byte DistanceTraveled
        {
            get { return distanceTraveled; }
            set { Set(ref distanceTraveled, value, "DistanceTraveled"); }
        }

        private ushort speed = default(ushort);
        /// <summary>
        /// Units of 0.001 m/s: 2.5 m/s is 2500, and the ushort limit of 65535 is about 65.5 m/s.
        /// </summary>
        [DisplayName("Instantaneous Speed (0.001m/s)")]
        public ushort Speed
        {
            get { return speed; }
            set { Set(ref speed, value, "Speed"); }
        }

        private byte heartRate = default(byte);
        [DisplayName("Heart Rate (bpm)")]
        public byte HeartRate
        {
            get { return heartRate; }
            set { Set(ref heartRate, value, "HeartRate"); }
        }

        private bool lapToggle = false;
        [DisplayName("Lap Toggle")]
        public bool LapToggle
        {
            get { return lapToggle; }
            set { Set(ref lapToggle, value, "LapToggle"); }
        }

        private bool virtualSpeedFlag = false;
        /// <summary>
        /// Written to bit 3 of byte 7, next to DistanceTraveledEnabled at bit 2.
        /// </summary>
        [DisplayName("Virtual Speed Flag")]
        public bool VirtualSpeedFlag
        {
            get { return virtualSpeedFlag; }
            set { Set(ref virtualSpeedFlag, value, "VirtualSpeedFlag"); }
        }

        private FitnessEquipment.FeState state = default(FitnessEquipment.FeState);
        [DisplayName("State")]
        public FitnessEquipment.FeState State
        {
            get { return state; }
            set { Set(ref state, value, "State"); }
        }

        [DisplayName("Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.GeneralFeCapabilities Capabilities { get; internal set; }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // The whole enum byte is written, e.g. 21 for StationaryBike; Decode pulls it back out
            // through a GetBits call rather than taking the whole byte.
            txBuffer[1] = (byte)EquipmentType;
            txBuffer[2] = ElapsedTime;
            txBuffer[3] = DistanceTraveled;
            txBuffer[4] = BitManipulation.GetByte0((uint)Speed);
            txBuffer[5] = BitManipulation.GetByte1((uint)Speed);
            txBuffer[6] = this.HeartRate;
            // Byte 7 packs State in the high nibble, the heart-rate source in the low bits,
            // DistanceTraveledEnabled at bit 2, VirtualSpeedFlag at bit 3 and the lap toggle at
            // bit 7; the single-bit writes follow the nibble writes, so they set the final value
            // of their bits.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)State);
            BitManipulation.SetLowNibble(ref txBuffer[7], (byte)Capabilities.HrDataSource);
            BitManipulation.SetBit(ref txBuffer[7], 2, Capabilities.DistanceTraveledEnabled);
            BitManipulation.SetBit(ref txBuffer[7], 3, VirtualSpeedFlag);
            BitManipulation.SetBit(ref txBuffer[7], 7, LapToggle);
        }

        /// <summary>
        /// Byte 0, the page number, is not read here.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            EquipmentType = (FitnessEquipment.FeType)BitManipulation.GetBits(rxBuffer[1], 0, 4);
            ElapsedTime = rxBuffer[2];
            DistanceTraveled = rxBuffer[3];
            Speed = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            this.HeartRate = rxBuffer[6];

            State = (FitnessEquipment.FeState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            Capabilities.HrDataSource = (FitnessEquipment.HeartRateDataSource)BitManipulation.GetBits(rxBuffer[7], 0, 1);
            VirtualSpeedFlag = BitManipulation.GetBoolean(rxBuffer[7], 3);
            Capabilities.DistanceTraveledEnabled = BitManipulation.GetBoolean(rxBuffer[7], 2);
            LapToggle = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
