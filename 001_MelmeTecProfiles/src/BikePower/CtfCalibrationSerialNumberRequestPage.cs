/*
 * Builds the CTF serial number request under the CTF-defined calibration ID. Byte 2 carries the
 * message ID, SerialNumber by default, and bytes 6 and 7 carry a 16-bit serial number. The layout
 * matches the offset and slope pages and differs only in the default ID and field name. Encode
 * calls the base first so that its own writes win, and Decode reads the ID and number back from
 * the same bytes.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("CTF Calibration Serial Number Request")]
    public class CtfCalibrationSerialNumberRequestPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CtfPowerSensorDefinedMessage; } }

        private BikePower.CtfDefinedID ctfDefinedID = BikePower.CtfDefinedID.SerialNumber;
        [DisplayName("CTF Defined Calibration Message ID")]
        public BikePower.CtfDefinedID CtfDefinedID
        {
            get
            {
                return ctfDefinedID;
            }
            // Only Decode calls this setter, so a page built in code always sends SerialNumber in
            // byte 2.
            private set
            {
                Set(ref ctfDefinedID, value, "CtfDefinedID");
            }
        }

        private ushort serialNumber;
        [DisplayName("Serial Number")]
        public ushort SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                Set(ref serialNumber, value, "SerialNumber");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[2] = (byte)CtfDefinedID;
            txBuffer[6] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte0(SerialNumber);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            CtfDefinedID = (BikePower.CtfDefinedID)rxBuffer[2];
            SerialNumber = BitManipulation.GetUshort(rxBuffer[7], rxBuffer[6]);
        }
    }
}
