/*
 * Holds the same data page 0x37 content in its shared layout, where byte 0 holds the shared
 * address and byte 1 the page number. Bytes 2 to 7 use the same positions as the plain connection
 * status page: reserved ones, address status bits, failed handshake count, fifteen group bits and
 * three capability bits. SharedAddress comes from SharedDataPage, so this class has no address
 * field of its own. Encode and Decode need a buffer of at least 8 bytes.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
	[DisplayName("Peripheral Connection Status (Shared)")]
	public class PeripheralConnectionStatusSharedPage : SharedDataPage
	{
        /// <summary>
        /// This is the only backing field here. FailedHandshakingAttempts is the one property that
        /// routes through Set.
        /// </summary>
        private byte failedHandshakingAttempts;

        [DisplayName("Data Page Number")]
		public override byte DataPageNumber { get { return 0x37; } }
        [DisplayName("Address Status")]
        public AddressStatus AddressStatus { get; internal set; }
        [DisplayName("Failed Handshaking Attempts")]
        public byte FailedHandshakingAttempts { get { return failedHandshakingAttempts; } set { Set(ref failedHandshakingAttempts, value); } }
        [DisplayName("Assigned Groups")]
        public AssignedGroups AssignedGroups { get; internal set; }
        [DisplayName("Capabilities")]
        public PeripheralDeviceCapabilities Capabilities { get; internal set; }

		/// <summary>
		/// The sub-objects are created up front so that Decode can set their flags in place without
		/// any null checks.
		/// </summary>
		public PeripheralConnectionStatusSharedPage()
		{
            AddressStatus = new AddressStatus();
            AssignedGroups = new AssignedGroups();
            Capabilities = new PeripheralDeviceCapabilities();
		}

		/// <summary>
		/// Unlike the plain page, this layout swaps the first two bytes. The shared address goes
		/// first and the page number second.
		/// </summary>
		public override void Encode(byte[] txBuffer)
		{
			txBuffer[0] = SharedAddress;
			txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedOnes;
			// The whole byte is cleared before the two status bits are written. This leaves bits 2
			// to 7 of byte 3 at zero.
			txBuffer[3] = ReservedZeroes;
			BitManipulation.SetBit(ref txBuffer[3], 0, AddressStatus.SharedAddressInUse);
			BitManipulation.SetBit(ref txBuffer[3], 1, AddressStatus.GroupsNotSupported);
			txBuffer[4] = FailedHandshakingAttempts;
			// Byte 5 gets no whole-byte fill, so bit 0 is forced false while bits 1 to 7 take
			// groups 1 to 7. Groups 8 to 15 fill byte 6 bits 0 to 7, so Group15 lands in byte 6
			// bit 7.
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
			// Byte 7 is cleared first, so only bits 0, 5 and 7 can be set.
			txBuffer[7] = ReservedZeroes;
			BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AudioControlSupported);
			BitManipulation.SetBit(ref txBuffer[7], 5, Capabilities.VideoControlSupported);
			BitManipulation.SetBit(ref txBuffer[7], 7, Capabilities.GroupsSupported);
		}

		/// <summary>
		/// The shared address is read from byte 0. Byte 1 (the page number) and byte 2 are not
		/// examined, and bit 0 of byte 5 is ignored.
		/// </summary>
		public override void Decode(byte[] rxBuffer)
		{
			SharedAddress = rxBuffer[0];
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
