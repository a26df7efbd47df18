/*
 * Serializes page 0x05 of the pressure sensor array profile. Byte 0 holds the page number, bytes 1
 * to 4 are filled with ReservedOnes, bytes 5 and 6 carry the display identifier and byte 7 the
 * response ID. Decode reads only bytes 5 to 7, assigning through the properties so changes are
 * notified. ValidationRules reports a response ID that is not a defined enum member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.PressureSensorArray
{
    #region Hash Value Validation Response
    [DisplayName("Hash Value Validation Response")]
    public class HashValueValidationResponsePage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x05; } }
        [DisplayName("Display Identifier")] public UInt16 DisplayIdentifier { get { return displayIdentifier; } set { Set(ref displayIdentifier, value, "DisplayIdentifier"); } }
        [DisplayName("Response ID")] public PressureSensorArray.ResponseID ResponseID { get { return responseID; } set { Set(ref responseID, value, "ResponseID"); } }

        /// <summary>
        /// Stays 1234 until it is set or decoded.
        /// </summary>
        UInt16 displayIdentifier = 1234;
        /// <summary>
        /// With no constructor, this starts at the enum's zero value, IncorrectTransmitterID.
        /// </summary>
        PressureSensorArray.ResponseID responseID;


        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = ReservedOnes;
            txBuffer[5] = BitManipulation.GetByte0(displayIdentifier);
            txBuffer[6] = BitManipulation.GetByte1(displayIdentifier);
            txBuffer[7] = (byte)responseID;
        }

        public override void Decode(byte[] rxBuffer)
        {
            DisplayIdentifier = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // Any byte value is accepted by the cast, and only ValidationRules flags values
            // outside the enum.
            ResponseID = (PressureSensorArray.ResponseID)rxBuffer[7];
        }

        protected override void ValidationRules(List<string> errors)
        {
            errors.Add(Validation.ValidateEnum<PressureSensorArray.ResponseID>(ResponseID));
        }
    }
    #endregion
}
