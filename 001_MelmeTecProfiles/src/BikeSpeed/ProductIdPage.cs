/*
 * Represents data page 3 of the bike speed profile. It holds hardware version, software version
 * and model number in bytes 1 to 3, one byte each. These sit on top of the event time and
 * revolution count that DefaultDataPage writes in bytes 4 to 7.
 */
using System;
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;


namespace MelmeTec.Profiles.BikeSpeed
{
    /// <summary>
    /// Provides access to values in the product information page.
    /// </summary>
    [DisplayName("Product ID")]
    public class ProductIdPage : DefaultDataPage
    {

        /// <summary>
        /// These defaults apply until a value is set or decoded. Each property accepts any byte
        /// from 0 to 255.
        /// </summary>
        private byte hardwareVersion = 1;
        private byte softwareVersion = 1;
        private byte modelNumber     = 51;

        /// <inheritdoc />
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 3;
            }
        }
        /// <summary>
        /// Product hardware version number.
        /// </summary>
        [DisplayName("Hardware Version")]
        public byte HardwareVersion
        {
            get
            {
                return hardwareVersion;
            }
            set
            {
                Set(ref hardwareVersion, value);
            }
        }
        /// <summary>
        /// Product software version number.
        /// </summary>
        [DisplayName("Software Version")]
        public byte SoftwareVersion
        {
            get
            {
                return softwareVersion;
            }
            set
            {
                Set(ref softwareVersion, value);
            }
        }
        /// <summary>
        /// The devices model number.
        /// </summary>
        [DisplayName("Model Number")]
        public byte ModelNumber
        {
            get
            {
                return modelNumber;
            }
            set
            {
                Set(ref modelNumber, value);
            }
        }

        /// <inheritdoc />
        public override void Encode(byte[] txBuffer)
        {
            // Base writes page number 0 and reserved bytes first. The following lines then replace
            // byte 0 with 3 and bytes 1 to 3 with the version and model bytes. Swapping the order
            // would send page 0.
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = HardwareVersion;
            txBuffer[2] = SoftwareVersion;
            txBuffer[3] = ModelNumber;
        }
        /// <inheritdoc />
        public override void Decode(byte[] rxBuffer)
        {
            // Base fills the event time and revolution count from bytes 4 to 7. The three bytes
            // after it are copied as they are, each through its Set-based setter.
            base.Decode(rxBuffer);
            HardwareVersion = rxBuffer[1];
            SoftwareVersion = rxBuffer[2];
            ModelNumber = rxBuffer[3];
        }
    }
}
