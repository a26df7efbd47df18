/*
 * Builds the CTF slope request. Byte 2 carries the message ID, Slope by default, and bytes 6 and 7
 * carry a 16-bit slope with its GetByte1 half first. The ID can change only in Decode, which takes
 * it straight from byte 2 of a received buffer.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("CTF Calibration Slope Request")]
    public class CtfCalibrationSlopeRequestPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CtfPowerSensorDefinedMessage; } }

        private BikePower.CtfDefinedID ctfDefinedID = BikePower.CtfDefinedID.Slope;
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

        /// <summary>
        /// The display name gives a unit of 0.1 Nm/Hz and a range of 10 to 50 Nm/Hz. That means raw
        /// values from 100 to 500; for example, 10 divided by 0.1 gives 100. The setter and Encode
        /// accept and send any ushort.
        /// </summary>
        private ushort slope;
        [DisplayName("Slope (0.1 Nm/Hz, Range: (10-50 Nm/Hz))")]
        public ushort Slope
        {
            get
            {
                return slope;
            }
            set
            {
                Set(ref slope, value, "Slope");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[2] = (byte)CtfDefinedID;
            txBuffer[6] = BitManipulation.GetByte1(Slope);
            txBuffer[7] = BitManipulation.GetByte0(Slope);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            CtfDefinedID = (BikePower.CtfDefinedID)rxBuffer[2];
            Slope = BitManipulation.GetUshort(rxBuffer[7], rxBuffer[6]);
        }
    }
}
