/*
 * Holds one measurement output data page (page number 0x03) and converts it to and from an 8-byte
 * buffer. Encode writes these in order: the page number, the data type count in a bit field of
 * byte 1, the data type, the scale factor, a 16-bit timestamp and a signed 16-bit measurement.
 * Decode reads the same bytes back through the property setters. ScaledMeasurementValue is
 * computed from MeasurementValue and ScaleFactor. Its DependsOn attribute names those two sources,
 * and the constructor registers the dependencies.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    /// Provides access to values in the measurement output data page.
    /// </summary>
    public class MeasurementOutputPage : DataPage
    {
        private byte numberDataTypes = 1;
        private BikePower.MeasurementDataType dataType;
        private sbyte scaleFactor;
        private ushort timestamp;
        private short measurementValue;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x03; }
        }

        [DisplayName("Number of Data Types")]
        public byte NumberDataTypes
        {
            get { return numberDataTypes; }
            set { Set(ref numberDataTypes, value); }
        }

        [DisplayName("Data Type")]
        public BikePower.MeasurementDataType DataType
        {
            get { return dataType; }
            set { Set(ref dataType, value); }
        }

        [DisplayName("Timestamp (1/1024 s)")]
        public ushort Timestamp
        {
            get { return timestamp; }
            set { Set(ref timestamp, value); }
        }

        [DisplayName("Scale Factor")]
        public sbyte ScaleFactor
        {
            get { return scaleFactor; }
            set { Set(ref scaleFactor, value); }
        }

        [DisplayName("Measurement Value")]
        public short MeasurementValue
        {
            get { return measurementValue; }
            set { Set(ref measurementValue, value); }
        }

        [DisplayName("Scaled Measurement Value")]
        [DependsOn(nameof(MeasurementValue), nameof(ScaleFactor))]
        public double ScaledMeasurementValue
        {
            // The raw value is multiplied by 2 raised to the signed scale factor. For example,
            // MeasurementValue 100 with ScaleFactor -2 gives 25.0, and with ScaleFactor 3 it gives
            // 800.0.
            get { return MeasurementValue * Math.Pow(2, ScaleFactor); }
        }

        public MeasurementOutputPage()
        {
            RegisterDependencies(this);
        }
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Byte 1 is first set to the reserved pattern, then SetBits writes NumberDataTypes
            // into its low bit field. Reversing these two lines would erase the count.
            txBuffer[1] = ReservedZeroes;
            BitManipulation.SetBits(ref txBuffer[1], 0, 3, NumberDataTypes);
            txBuffer[2] = (byte)DataType;
            txBuffer[3] = ScaleFactor.GetByte();
            txBuffer[4] = Timestamp.GetByte0();
            txBuffer[5] = Timestamp.GetByte1();
            txBuffer[6] = MeasurementValue.GetByte0();
            txBuffer[7] = MeasurementValue.GetByte1();
        }
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 0, the page number, is not checked here. Only the bit field of byte 1 is taken,
            // so the other bits of that byte are ignored.
            NumberDataTypes = rxBuffer[1].GetBits(0, 3);
            DataType = (BikePower.MeasurementDataType)rxBuffer[2];
            ScaleFactor = rxBuffer[3].GetSbyte();
            Timestamp = rxBuffer[4].GetUshort(rxBuffer[5]);
            MeasurementValue = rxBuffer[6].GetShort(rxBuffer[7]);
        }
    }
}
