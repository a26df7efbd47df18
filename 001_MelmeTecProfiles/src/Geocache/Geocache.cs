using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    /// <summary>
    /// Page layout: byte 0 page number, byte 1 reserved, bytes 2-3 nonce, bytes 4-7 GPS serial
    /// number.
    /// </summary>
    public class AuthenticationRequestPage : DataPage
    {
        private ushort nonce;
        private uint serialNumber;

        /// <summary>
        /// The data page number. Same as page in the message.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return (byte)Geocache.DefinedPages.AuthenticationRequest; }
        }

        /// <summary>
        /// Nonce
        /// Range: 0 - 65 535.
        /// </summary>
        [DisplayName("Nonce")]
        public ushort Nonce
        {
            get { return nonce; }
            set { Set(ref nonce, value); }
        }

        /// <summary>
        /// GPS Serial Number
        /// Range: 0 - 4 294 967 295
        /// </summary>
        [DisplayName("GPS Serial Number")]
        public uint SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        /// <summary>
        /// Sets the data byte array for the data page.
        /// This can be used to send (or broadcast) the page, or when recording.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // The reserved byte is sent as all ones, not zeroes.
            txBuffer[1] = ReservedOnes; // Reserved

            // The multi-byte fields are written from byte 0 upward, in the same order Decode reads
            // them back.
            txBuffer[2] = BitManipulation.GetByte0(Nonce);
            txBuffer[3] = BitManipulation.GetByte1(Nonce);

            txBuffer[4] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[5] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[6] = BitManipulation.GetByte2(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte3(SerialNumber);
        }

        /// <summary>
        /// Use the data byte array for the data page to set the variables in the data page.
        /// This can be used to translate a received message or a playback message.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // Bytes 0 and 1 are not checked here, so any page passed in is read as this layout.
            Nonce = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
    /// <summary>
    /// Page layout: byte 0 page number, then the seven token bytes in bytes 1-7.
    /// </summary>
    public class AuthenticationResponsePage : DataPage
    {
        private BindableByteArray authenticationToken;

        /// <summary>
        /// The data page number. Same as page in the message.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return (byte)Geocache.DefinedPages.AuthenticationResponse; }
        }

        /// <summary>
        /// Data Authentication Token
        /// Length: 7 bytes
        /// </summary>
        [DisplayName("Authentication Token")]
        public BindableByteArray AuthenticationToken
        {
            get { return authenticationToken; }
            set { Set(ref authenticationToken, value); }
        }

        /// <summary>
        /// The token starts as seven zero bytes, so Encode and Decode can index 0-6 before any
        /// token is assigned.
        /// </summary>
        public AuthenticationResponsePage()
        {
            authenticationToken = new BindableByteArray(
                new List<byte> { ReservedZeroes, ReservedZeroes, ReservedZeroes, ReservedZeroes, ReservedZeroes, ReservedZeroes, ReservedZeroes });
        }

        /// <summary>
        /// Sets the data byte array for the data page.
        /// This can be used to send (or broadcast) the page, or when recording.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;

            txBuffer[1] = AuthenticationToken[0];
            txBuffer[2] = AuthenticationToken[1];
            txBuffer[3] = AuthenticationToken[2];
            txBuffer[4] = AuthenticationToken[3];
            txBuffer[5] = AuthenticationToken[4];
            txBuffer[6] = AuthenticationToken[5];
            txBuffer[7] = AuthenticationToken[6];
        }

        /// <summary>
        /// Use the data byte array for the data page to set the variables in the data page.
        /// This can be used to translate a received message or a playback message.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // The token is updated in place, so any existing binding to this array sees the new
            // bytes.
            AuthenticationToken[0] = rxBuffer[1];
            AuthenticationToken[1] = rxBuffer[2];
            AuthenticationToken[2] = rxBuffer[3];
            AuthenticationToken[3] = rxBuffer[4];
            AuthenticationToken[4] = rxBuffer[5];
            AuthenticationToken[5] = rxBuffer[6];
            AuthenticationToken[6] = rxBuffer[7];
        }
    }
    public static class Geocache
    {
        /// <summary>
        /// Programmable pages follow defined pages 0 and 1.
        /// </summary>
        public const byte LowestProgrammablePageNumber = 2;
        public const byte HighestProgrammablePageNumber = 31;

        public static readonly byte DeviceType = 19;

        public static readonly byte LowerTransmissionType = 5;
        /// <summary>
        /// The value is zero, so nothing is requested in the upper transmission type.
        /// </summary>
        public static readonly byte UpperTransmissionType = 0;
        public static readonly byte ConnectionTimeout = 30;
        public static readonly byte MaximumTotalProgrammablePages = 29;

        internal enum DefinedPages : byte
        {
            TrackableIdData = 0,
            PinData = 1,
            AuthenticationRequest = 32,
            AuthenticationResponse = 32
        }

        public enum GeocacheDataId : byte
        {
            Latitude=0,
            Longitude=1,
            Hint=2,
            LoggedVisits=4
        }

        /// <summary>
        /// ANT channel periods count in units of 1/32768 s.
        /// </summary>
        public enum ChannelPeriods : ushort
        {
            /// <summary>
            /// 65535 is about 2 s, or roughly 0.5 Hz.
            /// </summary>
            LowPower = 65534 + 1,
            /// <summary>
            /// 8192 gives 0.25 s, or 4 Hz.
            /// </summary>
            Active = 8064 + 128
        }
    }
}
