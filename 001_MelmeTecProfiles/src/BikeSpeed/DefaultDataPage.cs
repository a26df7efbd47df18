/*
 * Represents data page 0 of the bike speed profile and the base layout its subclasses share. Bytes
 * 4 and 5 hold the event time, and bytes 6 and 7 hold the cumulative revolution count. Subclasses
 * call base.Encode and base.Decode for those bytes, then supply their own page number and bytes 1
 * to 3.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;


namespace MelmeTec.Profiles.BikeSpeed
{

    /// <summary>
    /// Provides access to values in the default bike speed sensor data pages.
    /// </summary>
    [DisplayName("Default Data")]
    public class DefaultDataPage : DataPage
    {

        /// <summary>
        /// Both fields are 16-bit. The event time therefore covers 65536/1024 = 64 s, and the count
        /// covers 65536 revolutions, before values repeat.
        /// </summary>
        private ushort bikeSpeedEventTime;
        private ushort cumulativeSpeedRevolutionCount;

        /// <inheritdoc />
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0;
            }
        }
        /// <summary>
        /// The bike speed event time, in 1/1024ths of a second.
        /// </summary>
        [DisplayName("Bike Speed Event Time")]
        public ushort BikeSpeedEventTime
        {
            get
            {
                return bikeSpeedEventTime;
            }
            set
            {
                Set(ref bikeSpeedEventTime, value);
            }
        }
        /// <summary>
        /// Count of wheel revolutions.
        /// </summary>
        [DisplayName("Cumulative Speed Revolution Count")]
        public ushort CumulativeSpeedRevolutionCount
        {
            get
            {
                return cumulativeSpeedRevolutionCount;
            }
            set
            {
                Set(ref cumulativeSpeedRevolutionCount, value);
            }
        }

        /// <inheritdoc />
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Page 0 carries no data in bytes 1 to 3, so they are filled with the reserved-ones
            // value. Subclasses overwrite them after calling this method.
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            // Each 16-bit value is written GetByte0 first, then GetByte1, which is the argument
            // order GetUshort reads them back in Decode.
            txBuffer[4] = BitManipulation.GetByte0(BikeSpeedEventTime);
            txBuffer[5] = BitManipulation.GetByte1(BikeSpeedEventTime);
            txBuffer[6] = BitManipulation.GetByte0(CumulativeSpeedRevolutionCount);
            txBuffer[7] = BitManipulation.GetByte1(CumulativeSpeedRevolutionCount);
        }
        /// <inheritdoc />
        public override void Decode(byte[] rxBuffer)
        {
            // Only bytes 4 to 7 are read. The page number and bytes 1 to 3 are left to subclasses,
            // so decoding page 0 changes just these two properties.
            BikeSpeedEventTime = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            CumulativeSpeedRevolutionCount = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
