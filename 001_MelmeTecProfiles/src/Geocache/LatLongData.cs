/*
 * Holds one coordinate as a 32-bit semicircle count and as decimal degrees, keeping both in step
 * and mirroring the semicircles into the shared programmable page. Setting either property
 * converts to the other through the 2^31/180 factor, with isSetByUser cleared around the nested
 * assignment so the two setters do not keep calling each other.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    public abstract class LatLongData : ProgrammableData
    {
        // conversion from decimal degrees to semicircles using 2^31 range
        private static readonly double degreesToSemicirclesConversionFactor = Math.Pow(2, 31) / 180;

        private uint semicircles;
        [DisplayName("Next Stage Location(semicircles)")]
        public uint Semicircles
        {
            get
            {
                return semicircles;
            }
            set
            {
                Set(ref semicircles, value, nameof(Semicircles));
                // Runs on every assignment, so edits in degrees and decoded values both reach the
                // page bytes.
                ProgramData(semicircles);

                // if manually set by user, recalculate degreessemicircles
                if (isSetByUser)
                {
                    isSetByUser = false;

                    // Values above 180 degrees stand for negative angles: 0xC0000000 gives 270,
                    // turned into -(360 - 270) = -90.
                    double degreesSemicircles = (semicircles / degreesToSemicirclesConversionFactor);

                    if (degreesSemicircles > 180)
                    {
                        degreesSemicircles = -(360 - degreesSemicircles);
                    }

                    Degrees = degreesSemicircles;

                    isSetByUser = true;
                }
            }
        }

        private double degrees;
        [DisplayName("Next Stage Location (degrees)")]
        public double Degrees
        {
            get
            {
                return degrees;
            }
            set
            {
                Set(ref degrees, value, nameof(Degrees));

                // if manually set by user, set semicircles
                if (isSetByUser)
                {
                    isSetByUser = false;
                    // A negative degree value goes through long, so its cast to uint keeps the
                    // two's complement word on every platform: -90 degrees becomes 0xC0000000.
                    Semicircles = (uint)(long)(degrees * degreesToSemicirclesConversionFactor);
                    isSetByUser = true;
                }


            }
        }

        private bool isSetByUser;

        /// <summary>
        /// Any other ID is stored as Invalid. The flag is set first so the zero assignment also
        /// sets Degrees to 0 and programs the page.
        /// </summary>
        public LatLongData(ID id) : base((id == ID.Latitude || id == ID.Longitude) ? id : ID.Invalid)
        {
            isSetByUser = true;
            Semicircles = 0;    // populate semicicles/decimal degrees
        }

        internal override string GetSummaryString()
        {
            return $"{DataID} data. {DataID}: {Semicircles} semicircles. "
                +  $"Transmitted on page: {DataPageNumber}.";
        }

        private void ProgramData(uint data)
        {
            // Bytes 0 to 3 carry the semicircle word; bytes 4 and 5 are ReservedOnes.
            Page.DataID = (byte)DataID;
            Page.Data[0] = BitManipulation.GetByte0(data);
            Page.Data[1] = BitManipulation.GetByte1(data);
            Page.Data[2] = BitManipulation.GetByte2(data);
            Page.Data[3] = BitManipulation.GetByte3(data);
            Page.Data[4] = DataPage.ReservedOnes;
            Page.Data[5] = DataPage.ReservedOnes;
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Byte 1 must match this item's ID; bytes 2 to 5 give the semicircles, which also
            // updates Degrees and the page, before the base copies page number and ID.
            if (rxBuffer[1] == (byte)DataID)
            {
                Semicircles = BitManipulation.GetUint(rxBuffer[2], rxBuffer[3], rxBuffer[4], rxBuffer[5]);
                base.Decode(rxBuffer);
            }
            else
            {
                throw new Exception("Incorrect Data ID");
            }
        }
    }
}
