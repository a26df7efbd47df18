/*
 * Data page 3, carrying hardware version, software version and model number as single bytes in
 * positions 1, 2 and 3, with defaults of 1, 1 and 51. Encode runs the base page's encoding first
 * and then overwrites bytes 0 to 3, so any other bytes come from the base. Decode also lets the
 * base read first, then sets the three fields through their setters so each raises a change
 * notification.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.HeartRate
{
    [DisplayName("Product ID")]
    public class ProductIdPage : DefaultDataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 3; }
        }

        [DisplayName("Hardware Version")]
        public byte HardwareVersion
        {
            get { return hardwareVersion; }
            set { Set(ref hardwareVersion, value, "HardwareVersion"); }
        }

        [DisplayName("Software Version")]
        public byte SoftwareVersion
        {
            get { return softwareVersion; }
            set { Set(ref softwareVersion, value, "SoftwareVersion"); }
        }

        [DisplayName("Model Number")]
        public byte ModelNumber
        {
            get { return modelNumber; }
            set { Set(ref modelNumber, value, "ModelNumber"); }
        }

        private byte hardwareVersion = 1;
        private byte softwareVersion = 1;
        private byte modelNumber = 51;

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = HardwareVersion;
            txBuffer[2] = SoftwareVersion;
            txBuffer[3] = ModelNumber;
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);

            HardwareVersion = rxBuffer[1];
            SoftwareVersion = rxBuffer[2];
            ModelNumber = rxBuffer[3];
        }
    }
}
