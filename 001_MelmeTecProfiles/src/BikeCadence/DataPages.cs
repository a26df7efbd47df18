/*
 * Defines cadence-profile data pages; each page writes its fields into a transmit buffer and,
 * where it can be received, reads them back. Each Encode calls the base encoding first and then
 * writes the page number and fields into bytes 0 to 3, so these bytes take precedence over
 * anything the base wrote there.
 */
namespace MelmeTec.Profiles.BikeCadence
{
	using System;
    using System.ComponentModel;
    using MelmeTec.Profiles.Common;
	using MelmeTec.Profiles.Components;
    using MelmeTec.Utils;

    #region Cumulative Operating Time
    [DisplayName("Cumulative Operating Time")]
    public class CumulativeOperatingTimePage : DefaultDataPage
    {
        /// <summary>
        /// Holds a count of 2-second units limited to 24 bits; the setter rejects anything above
        /// 0xFFFFFF.
        /// </summary>
        private uint cumulativeOperatingTime;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x01;
            }
        }

        [DisplayName("Cumulative Operating Time (2 s interval)")]
        public uint CumulativeOperatingTime
        {
            get
            {
                return cumulativeOperatingTime;
            }
            set
            {
                // The check throws before Set runs, so an out-of-range value leaves the stored
                // count unchanged.
                if (value > 0xFFFFFF) throw new ArgumentOutOfRangeException("Operating time exceeds maximum");
                Set(ref this.cumulativeOperatingTime, value, "CumulativeOperatingTime");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[0] = this.DataPageNumber;
            // The 24-bit value is split across bytes 1 to 3; a fourth byte is never sent, which is
            // why the setter caps the value.
            txBuffer[1] = BitManipulation.GetByte0(this.CumulativeOperatingTime);
            txBuffer[2] = BitManipulation.GetByte1(this.CumulativeOperatingTime);
            txBuffer[3] = BitManipulation.GetByte2(this.CumulativeOperatingTime);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // The fourth byte passed is zero, matching the three bytes Encode writes, so a decoded
            // value stays within the setter's range.
            this.CumulativeOperatingTime = BitManipulation.GetUint(rxBuffer[1], rxBuffer[2], rxBuffer[3], 0);
        }
    }
    #endregion

    #region Legacy
    [DisplayName("Legacy Data")]
    public class LegacyPage : DefaultDataPage
    {
        private readonly Random rand;
        /// <summary>
        /// Filled once in the constructor, so every Encode of this instance sends the same four
        /// random bytes.
        /// </summary>
        private readonly byte[] randomInit = new byte[4];
        
        public LegacyPage()
            : base()
        {
            this.rand = new Random();
            this.rand.NextBytes(this.randomInit);
        }
        
        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            // This copy overwrites bytes 0 to 3, including byte 0, so this page writes no page
            // number there.
            Array.Copy(this.randomInit, txBuffer, 4);
        }
    }
    #endregion

    #region Product ID
    [DisplayName("Product ID")]
    public class ProductIdPage : DefaultDataPage
    {
        /// <summary>
        /// These defaults are sent until changed: hardware 1, software 1, model 0x33.
        /// </summary>
        private byte hardwareVersion = 1;
        private byte softwareVersion = 1;
        private byte modelNumber = 0x33;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x03;
            }
        }

        [DisplayName("Hardware Version")]
        public byte HardwareVersion
        {
            get
            {
                return this.hardwareVersion;
            }
            set
            {
                this.Set(ref this.hardwareVersion, value, "HardwareVersion");
            }
        }

        [DisplayName("Software Version")]
        public byte SoftwareVersion
        {
            get
            {
                return this.softwareVersion;
            }
            set
            {
                this.Set(ref this.softwareVersion, value, "SoftwareVersion");
            }
        }

        [DisplayName("Model Number")]
        public byte ModelNumber
        {
            get
            {
                return this.modelNumber;
            }
            set
            {
                this.Set(ref this.modelNumber, value, "ModelNumber");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[0] = this.DataPageNumber;
            txBuffer[1] = this.HardwareVersion;
            txBuffer[2] = this.SoftwareVersion;
            txBuffer[3] = this.ModelNumber;
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // Byte 0 is not read back; DataPageNumber stays fixed at 0x03 whatever was received.
            this.HardwareVersion = rxBuffer[1];
            this.SoftwareVersion = rxBuffer[2];
            this.ModelNumber = rxBuffer[3];
        }
    }
    #endregion
}
