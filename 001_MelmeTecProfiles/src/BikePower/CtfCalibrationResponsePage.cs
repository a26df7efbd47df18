/*
 * Carries the CTF offset reply: a message ID in byte 2, defaulting to Offset, and a 16-bit offset
 * in bytes 6 and 7, with the GetByte1 half first. Encode runs the StandardCalibrationPage base
 * first and then overwrites those bytes. This class does not touch bytes 3 to 5. Decode reads both
 * fields back and is the only path that can change CtfDefinedID.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("CTF Calibration Response")]
    public class CtfCalibrationResponsePage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CtfPowerSensorDefinedMessage; } }

        private BikePower.CtfDefinedID ctfDefinedID = BikePower.CtfDefinedID.Offset;
        [DisplayName("CTF Defined Calibration Message ID")]
        public BikePower.CtfDefinedID CtfDefinedID
        {
            get
            {
                return ctfDefinedID;
            }
            private set
            {
                Set(ref ctfDefinedID, value, "CtfDefinedID");
            }
        }

        private ushort offset;
        [DisplayName("Offset")]
        public ushort Offset
        {
            get
            {
                return offset;
            }
            set
            {
                Set(ref offset, value, "Offset");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[2] = (byte)CtfDefinedID;
            txBuffer[6] = BitManipulation.GetByte1(Offset);
            txBuffer[7] = BitManipulation.GetByte0(Offset);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            CtfDefinedID = (BikePower.CtfDefinedID)rxBuffer[2];
            // Bytes 7 and 6 are passed to GetUshort in the reverse of the order in which Encode
            // wrote the GetByte1 and GetByte0 halves.
            Offset = BitManipulation.GetUshort(rxBuffer[7], rxBuffer[6]);
        }
    }
}
