/*
 * Models glucose page 0x12, which reports a calibration blood-glucose value together with the time
 * it was taken. Encode writes the page number, a reserved byte, four timestamp bytes and a 12-bit
 * BG value split over bytes 6–7. Decode reads those back without checking byte 0. ValidationRules
 * range-checks the BG value to 20–600.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Calibration Value")]
    public class CalibrationValuePage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x12;
            }
        }

        private Timestamp timestamp;
        [DisplayName("Timestamp (s)")]
        public Timestamp Timestamp
        {
            get { return timestamp; }
            set { Set(ref timestamp, value); }
        }

        private ushort calibrationBG = 20;
        [DisplayName("Calibration BG (mg/dL)")]
        public ushort CalibrationBG
        {
            get { return calibrationBG; }
            set { Set(ref calibrationBG, value); }
        }

        public CalibrationValuePage()
        {
            // The timestamp is taken when the page is built and is not refreshed at encode time.
            Timestamp = Timestamp.Now();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = timestamp.Value.GetByte0();
            txBuffer[3] = timestamp.Value.GetByte1();
            txBuffer[4] = timestamp.Value.GetByte2();
            txBuffer[5] = timestamp.Value.GetByte3();
            txBuffer[6] = ((uint)calibrationBG).GetByte0();
            // Bits 8–11 of the BG value go in the low nibble of byte 7. For example, 600 (0x258)
            // gives 0x58 in byte 6 and 0x2 here. The reserved high nibble must be set after this
            // whole-byte assignment, or it would be cleared.
            txBuffer[7] = ((uint)calibrationBG).GetByte1().GetLowNibble();
            BitManipulation.SetHighNibble(ref txBuffer[7], DataPage.ReservedOnes.GetHighNibble());
        }

        public override void Decode(byte[] rxBuffer)
        {
            Timestamp = new Timestamp(Utils.BitManipulation.GetUint(rxBuffer[2], rxBuffer[3], rxBuffer[4], rxBuffer[5]));
            CalibrationBG = rxBuffer[6].GetUshort(rxBuffer[7].GetLowNibble());
        }

        protected override void ValidationRules(List<string> errors)
        {
            errors.Add(Validation.ValidateRange(CalibrationBG, 20, 600));
        }
    }
}
