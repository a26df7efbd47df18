/*
 * One 8-byte programmable page: byte 0 is the page number, byte 1 the data ID and bytes 2 to 7 six
 * data bytes. A new page has its ID and every data byte set to ReservedOnes; Encode writes that
 * layout into a transmit buffer and Decode reads it back, so a buffer must hold at least 8 bytes.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Geocache
{
    public class ProgrammableDataPage : DataPage
    {
        #region Constructors / Initialization

        /// <summary>
        /// Kept as a field, which lets ProgrammableData pass it by ref to Set; it is 0 unless the
        /// constructor is given a number.
        /// </summary>
        internal byte ProgrammableDataPageNumber = 0;

        [Browsable(false)]
        public override byte DataPageNumber { get { return ProgrammableDataPageNumber; } }

        /// Programmable page data ID
        private byte dataId;
        public byte DataID
        {
            get
            {
                return dataId;
            }
            set
            {
                Set(ref dataId, value, nameof(DataID));
            }
        }

        // Programmable page data
        private byte[] data;
        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                Set(ref data, value, nameof(Data));
            }
        }

        // Constructor
        public ProgrammableDataPage()
        {
            // The array must exist before Reset, which fills it.
            data = new byte[6];
            Reset();
        }

        public ProgrammableDataPage( byte dataPageNumber )
        {
            ProgrammableDataPageNumber = dataPageNumber;
            data = new byte[6];
            Reset();
        }

        #endregion Constructors / Initialization

        #region Methods

        public void Reset()
        {
            DataID = ReservedOnes;    // id not set by default

            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = ReservedOnes; // value not set by default
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataID;

            for (int i = 0; i < 6; i++)
            {
                txBuffer[2 + i] = Data[i];
            }
        }

        public override void Decode(byte[] rxBuffer)
        {
            ProgrammableDataPageNumber = rxBuffer[0];
            DataID = rxBuffer[1];
            // Copies as many payload bytes as Data holds, starting at message byte 2.
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = rxBuffer[2 + i];
            }
        }

        public override string ToString()
        {
            return $"{DataPageNumber}";
        }

        #endregion Methods
    }

}
