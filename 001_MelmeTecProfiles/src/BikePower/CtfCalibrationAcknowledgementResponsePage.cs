/*
 * Models the CTF acknowledgement reply sent under the CTF-defined calibration ID. Byte 2 holds the
 * CTF message ID and byte 3 the ID of the acknowledged message. CtfDefinedID starts as
 * Acknowledgement and can change only through Decode, which takes whatever byte 2 contains. Bytes
 * 4 to 7 are neither written nor read here.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("CTF Calibration Acknowledgement Response")]
    public class CtfCalibrationAcknowledgementResponsePage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CtfPowerSensorDefinedMessage; } }

        private BikePower.CtfDefinedID ctfDefinedID = BikePower.CtfDefinedID.Acknowledgement;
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

        private BikePower.CtfAckID ctfAckedMessage;
        [DisplayName("CTF Acknowledged Message")]
        public BikePower.CtfAckID CtfAckedMessage
        {
            get
            {
                return ctfAckedMessage;
            }
            set
            {
                Set(ref ctfAckedMessage, value, "CtfAckedMessage");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[2] = (byte)CtfDefinedID;
            txBuffer[3] = (byte)CtfAckedMessage;
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // Casting a raw byte to an enum does no range check, so values outside the named
            // members are kept exactly as they arrive.
            CtfDefinedID = (BikePower.CtfDefinedID)rxBuffer[2];
            CtfAckedMessage = (BikePower.CtfAckID)rxBuffer[3];
        }
    }
}
