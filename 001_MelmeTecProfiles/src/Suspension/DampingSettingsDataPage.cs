/*
 * Data page 0x20, carrying a suspension damping setting for a slave identified by its serial
 * number, together with a command sequence number. Encode writes an eight-byte layout: page
 * number, serial number in bytes 1 and 2, sequence number in byte 3, device type and setting
 * packed into byte 4, reserved ones in bytes 5 and 6, and the setting value in byte 7. Decode
 * reads the same positions back and skips the page number and the reserved bytes.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Suspension.Suspension;

namespace MelmeTec.Profiles.Suspension
{
    public class DampingSettingsDataPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x20; }
        }

        [DisplayName("Serial Number")]
        public ushort SlaveSerialNumber
        {
            get { return slaveSerialNumber; }
            set { Set(ref slaveSerialNumber, value, "SlaveSerialNumber"); }
        }

        [DisplayName("Command Sequence Number")]
        public byte CommandSequenceNumber
        {
            get { return commandSequenceNumber; }
            set { Set(ref commandSequenceNumber, value, "CommandSequenceNumber"); }
        }

        [DisplayName("Sensor Device Type")]
        public SuspensionDeviceType SuspensionDeviceType { get; set; }

        [DisplayName("Suspension Setting")]
        public SuspensionSetting Setting
        {
            get { return setting; }
            set { Set(ref setting, value, "Setting"); }
        }

        [DisplayName("Setting Value")]
        public byte SettingValue
        {
            get { return settingValue; }
            set { Set(ref settingValue, value, "SettingValue"); }
        }

        private ushort slaveSerialNumber = 0x0000;
        private byte commandSequenceNumber;
        private SuspensionSetting setting;
        private byte settingValue;

        /// <summary>
        /// Only the device type is set, to Fork; every other field stays at zero.
        /// </summary>
        public DampingSettingsDataPage()
        {
            this.SuspensionDeviceType = SuspensionDeviceType.Fork;
        }

        public DampingSettingsDataPage(ushort slaveSerialNumber, byte commandSequenceNumber, SuspensionDeviceType suspensionDeviceType, SuspensionSetting setting, byte settingValue)
        {
            this.SlaveSerialNumber = slaveSerialNumber;
            this.CommandSequenceNumber = commandSequenceNumber;
            this.SuspensionDeviceType = suspensionDeviceType;
            this.Setting = setting;
            this.SettingValue = settingValue;
        }

        public override void Encode(byte[] txBuffer)
        {
            // Clearing first matters because SetBits writes only its own bit range into byte 4, so
            // the remaining bits must start at zero and not hold data from an earlier page.
            Array.Clear(txBuffer, 0, txBuffer.Length);

            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = CommandSequenceNumber;

            BitManipulation.SetBits(ref txBuffer[4], 0, 2, (byte)SuspensionDeviceType);
            // The device type goes into the 0–2 range and the setting into the 3–7 range, and
            // Decode pulls them out with GetBits using the same ranges.
            BitManipulation.SetBits(ref txBuffer[4], 3, 7, (byte)Setting);

            txBuffer[5] = ReservedOnes;
            txBuffer[6] = ReservedOnes;

            txBuffer[7] = SettingValue;
        }

        public override void Decode(byte[] rxBuffer)
        {
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            CommandSequenceNumber = rxBuffer[3];
            SuspensionDeviceType = (SuspensionDeviceType)BitManipulation.GetBits(rxBuffer[4], 0, 2);
            Setting = (SuspensionSetting)BitManipulation.GetBits(rxBuffer[4], 3, 7);
            SettingValue = rxBuffer[7];
        }
    }
}
