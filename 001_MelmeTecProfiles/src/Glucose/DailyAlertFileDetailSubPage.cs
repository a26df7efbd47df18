/*
 * Packs and unpacks Glucose sub-page 0x06, whose only field is the alerts-per-file count. Encode
 * places the count in bits 0 to 2 of the low byte of DataField, and Decode reads those same bits
 * back.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Daily Alert File Detail")]
    public class DailyAlertFileDetailSubPage : SubPage
    {
        [Browsable(false)] public override byte SubPageNumber { get { return 0x06; } }
        [DisplayName("Alerts Per File")] public byte AlertsPerFile { get { return alertsPerFile; } set { Set(ref alertsPerFile, value, "AlertsPerFile"); } }

        byte alertsPerFile;

        public override void Encode()
        {
            // Starting from 0xFF keeps every bit outside the written range set. The second byte
            // comes from DataPage.ReservedOnes, so the whole unused space of the field stays
            // filled with ones.
            byte dataByte0 = 0xFF;
            BitManipulation.SetBits(ref dataByte0, 0, 2, alertsPerFile);
            DataField = BitManipulation.GetUshort(dataByte0, DataPage.ReservedOnes);
        }

        public override void Decode()
        {
            AlertsPerFile = BitManipulation.GetBits(BitManipulation.GetByte0(DataField), 0, 2);
        }
    }
}
