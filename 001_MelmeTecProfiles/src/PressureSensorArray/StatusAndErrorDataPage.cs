/*
 * Converts data page 3 between an 8-byte buffer and its fields: sensor count, term length in days,
 * an expiry status, and error flags packed into bits. The constructor creates the two detail
 * objects once, and Decode writes into them instead of replacing them, so code holding the page
 * never sees them null. Encode zeroes each shared byte before setting bit fields in it.
 */
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.ComponentModel;

namespace MelmeTec.Profiles.PressureSensorArray
{
    public class StatusAndErrorDataPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 3; } }

        private ushort numberOfSensors = 0;
        /// <summary>
        /// Bytes 1-2
        /// </summary>
        [DisplayName("Number Of Sensors")]
        public ushort NumberOfSensors
        {
            get { return numberOfSensors; }
            set { Set(ref numberOfSensors, value); }
        }

        private ushort sensorTermLength = 0;
        /// <summary>
        /// Bytes 3-4
        /// </summary>
        [DisplayName("Sensor Term Length (days)")]
        public ushort SensorTermLength
        {
            get { return sensorTermLength; }
            set { Set(ref sensorTermLength, value);  }
        }

        /// <summary>
        /// ExpandableObject lets the Xceed property grid show the nested detail members so they can
        /// be edited.
        /// </summary>
        [ExpandableObject()]
        [DisplayName("Status Detail")]
        public PressureSensorArray.StatusDetail StatusDetail { get; internal set; }

        [DisplayName("Error Detail")]
        [ExpandableObject()]
        public PressureSensorArray.ErrorDetail ErrorDetail { get; internal set; }

        public StatusAndErrorDataPage()
        {
            this.StatusDetail = new PressureSensorArray.StatusDetail();
            this.ErrorDetail = new PressureSensorArray.ErrorDetail();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(NumberOfSensors);
            txBuffer[2] = BitManipulation.GetByte1(NumberOfSensors);
            txBuffer[3] = BitManipulation.GetByte0(SensorTermLength);
            txBuffer[4] = BitManipulation.GetByte1(SensorTermLength);
            txBuffer[5] = DataPage.ReservedZeroes;
            txBuffer[6] = DataPage.ReservedZeroes;
            // Byte 6 is reset first because SetBits changes the buffer byte by reference, so any
            // bits the call does not cover keep the reserved value instead of old buffer contents.
            BitManipulation.SetBits(ref txBuffer[6], 0, 2, (byte)StatusDetail.TimeToSensorExpiry);
            txBuffer[7] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[7], 0, ErrorDetail.UnrecoverableError);
            BitManipulation.SetBit(ref txBuffer[7], 1, ErrorDetail.RecoverableError);
            // Bits 5 to 7 carry the manufacturer code, and bits 2 to 4 are left at zero.
            BitManipulation.SetBits(ref txBuffer[7], 5, 7, ErrorDetail.ManufacturerErrorCode);
        }

        public override void Decode(byte[] rxBuffer)
        {
            NumberOfSensors = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            SensorTermLength = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            // Only the expiry field is taken from byte 6; byte 5 and the remaining bits are
            // ignored.
            StatusDetail.TimeToSensorExpiry = (PressureSensorArray.TimeToExpiry)BitManipulation.GetBits(rxBuffer[6], 0, 2);
            ErrorDetail.UnrecoverableError = BitManipulation.GetBoolean(rxBuffer[7], 0);
            ErrorDetail.RecoverableError = BitManipulation.GetBoolean(rxBuffer[7], 1);
            ErrorDetail.ManufacturerErrorCode = BitManipulation.GetBits(rxBuffer[7], 5, 7);

        }

    }
}
