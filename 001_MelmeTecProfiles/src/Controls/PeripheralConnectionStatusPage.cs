/*
 * Holds data page 0x37 in its plain layout. The page carries a peripheral's shared address, two
 * address status flags, a failed handshake count, fifteen assigned group flags and three
 * capability flags. Encode and Decode map these to an 8-byte buffer: byte 0 is the page number,
 * byte 1 the address, byte 2 reserved ones, byte 3 the status bits, byte 4 the attempt count,
 * bytes 5 and 6 the groups, and byte 7 the capabilities. The sub-objects are created once and then
 * filled in place by Decode.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
	[DisplayName("Peripheral Connection Status")]
	public class PeripheralConnectionStatusPage : DataPage
	{
        /// <summary>
        /// Both values go through Set instead of being assigned directly, unlike AddressStatus and
        /// the other object properties.
        /// </summary>
        private byte sharedAddress;
        private byte failedHandshakingAttempts;

        [DisplayName("Data Page Number")]
		public override byte DataPageNumber { get { return 0x37; } }

        [DisplayName("Shared Address")]
        public byte SharedAddress { get { return sharedAddress; } set { Set(ref sharedAddress, value); } }
        [DisplayName("Address Status")]
        public AddressStatus AddressStatus { get; internal set; }
        [DisplayName("Failed Handshaking Attempts")]
        public byte FailedHandshakingAttempts { get { return failedHandshakingAttempts;} set { Set(ref failedHandshakingAttempts, value); } }
		[DisplayName("Assigned Groups")]
        public AssignedGroups AssignedGroups { get; internal set; }
		[DisplayName("Capabilities")]
        public PeripheralDeviceCapabilities Capabilities { get; internal set; }

		/// <summary>
		/// The three sub-objects must exist before Decode runs, because Decode writes into their
		/// properties and never replaces them.
		/// </summary>
		public PeripheralConnectionStatusPage()
		{
            AddressStatus = new AddressStatus();
            AssignedGroups = new AssignedGroups();
            Capabilities = new PeripheralDeviceCapabilities();
		}

		/// <summary>
		/// The buffer must hold at least 8 bytes, and index 0 is the page number in this layout.
		/// </summary>
		public override void Encode(byte[] txBuffer)
		{
			txBuffer[0] = DataPageNumber;
			txBuffer[1] = SharedAddress;
			txBuffer[2] = ReservedOnes;
			// The reserved-zero fill must come before the bit writes. If the order were reversed,
			// the whole-byte assignment would clear the status flags.
			txBuffer[3] = ReservedZeroes;
			BitManipulation.SetBit(ref txBuffer[3], 0, AddressStatus.SharedAddressInUse);
			BitManipulation.SetBit(ref txBuffer[3], 1, AddressStatus.GroupsNotSupported);
			txBuffer[4] = FailedHandshakingAttempts;
			// Byte 5 is never assigned as a whole byte, so each of its bits is written one by one.
			// Bit 0 is forced false. Group n goes to byte 5 bit n for groups 1 to 7, and to byte 6
			// bit n−8 for groups 8 to 15. For example, Group10 lands in byte 6 bit 2.
			BitManipulation.SetBit(ref txBuffer[5], 0, false);
			BitManipulation.SetBit(ref txBuffer[5], 1, AssignedGroups.Group01);
			BitManipulation.SetBit(ref txBuffer[5], 2, AssignedGroups.Group02);
			BitManipulation.SetBit(ref txBuffer[5], 3, AssignedGroups.Group03);
			BitManipulation.SetBit(ref txBuffer[5], 4, AssignedGroups.Group04);
			BitManipulation.SetBit(ref txBuffer[5], 5, AssignedGroups.Group05);
			BitManipulation.SetBit(ref txBuffer[5], 6, AssignedGroups.Group06);
			BitManipulation.SetBit(ref txBuffer[5], 7, AssignedGroups.Group07);
			BitManipulation.SetBit(ref txBuffer[6], 0, AssignedGroups.Group08);
			BitManipulation.SetBit(ref txBuffer[6], 1, AssignedGroups.Group09);
			BitManipulation.SetBit(ref txBuffer[6], 2, AssignedGroups.Group10);
			BitManipulation.SetBit(ref txBuffer[6], 3, AssignedGroups.Group11);
			BitManipulation.SetBit(ref txBuffer[6], 4, AssignedGroups.Group12);
			BitManipulation.SetBit(ref txBuffer[6], 5, AssignedGroups.Group13);
			BitManipulation.SetBit(ref txBuffer[6], 6, AssignedGroups.Group14);
			BitManipulation.SetBit(ref txBuffer[6], 7, AssignedGroups.Group15);
			txBuffer[7] = ReservedZeroes;
			// Bits 1 to 4 and 6 of byte 7 stay reserved zeroes; only audio (bit 0), video (bit 5)
			// and groups (bit 7) are carried.
			BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AudioControlSupported);
			BitManipulation.SetBit(ref txBuffer[7], 5, Capabilities.VideoControlSupported);
			BitManipulation.SetBit(ref txBuffer[7], 7, Capabilities.GroupsSupported);
		}

		/// <summary>
		/// Decode reads bytes 1 and 3 to 7. Byte 0 (the page number) and byte 2 are not checked,
		/// and bit 0 of byte 5 is ignored. The address goes through its setter, while the flags are
		/// written into the existing sub-objects.
		/// </summary>
		public override void Decode(byte[] rxBuffer)
		{
			SharedAddress = rxBuffer[1];
			AddressStatus.SharedAddressInUse = BitManipulation.GetBoolean(rxBuffer[3], 0);
			AddressStatus.GroupsNotSupported = BitManipulation.GetBoolean(rxBuffer[3], 1);
			FailedHandshakingAttempts = rxBuffer[4];
			AssignedGroups.Group01 = BitManipulation.GetBoolean(rxBuffer[5], 1);
			AssignedGroups.Group02 = BitManipulation.GetBoolean(rxBuffer[5], 2);
			AssignedGroups.Group03 = BitManipulation.GetBoolean(rxBuffer[5], 3);
			AssignedGroups.Group04 = BitManipulation.GetBoolean(rxBuffer[5], 4);
			AssignedGroups.Group05 = BitManipulation.GetBoolean(rxBuffer[5], 5);
			AssignedGroups.Group06 = BitManipulation.GetBoolean(rxBuffer[5], 6);
			AssignedGroups.Group07 = BitManipulation.GetBoolean(rxBuffer[5], 7);
			AssignedGroups.Group08 = BitManipulation.GetBoolean(rxBuffer[6], 0);
			AssignedGroups.Group09 = BitManipulation.GetBoolean(rxBuffer[6], 1);
			AssignedGroups.Group10 = BitManipulation.GetBoolean(rxBuffer[6], 2);
			AssignedGroups.Group11 = BitManipulation.GetBoolean(rxBuffer[6], 3);
			AssignedGroups.Group12 = BitManipulation.GetBoolean(rxBuffer[6], 4);
			AssignedGroups.Group13 = BitManipulation.GetBoolean(rxBuffer[6], 5);
			AssignedGroups.Group14 = BitManipulation.GetBoolean(rxBuffer[6], 6);
			AssignedGroups.Group15 = BitManipulation.GetBoolean(rxBuffer[6], 7);
			Capabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 0);
			Capabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 5);
			Capabilities.GroupsSupported = BitManipulation.GetBoolean(rxBuffer[7], 7);
		}
	}
}
