namespace MelmeTec.Types
{
    /// <summary>
    /// An ANT network: the network number the key is set on, the key, and the radio frequency channels use on it.
    /// </summary>
    public class Network
    {
        /// <summary>
        /// The ANT+ radio frequency, 2457 MHz.
        /// </summary>
        public static readonly byte MelmeTecFrequency = 57;

        public byte NetworkNumber { get; }
        public byte[] NetworkKey { get; }
        public byte RadioFrequency { get; }

        public Network(byte networkNumber, byte[] networkKey, byte radioFrequency)
        {
            NetworkNumber = networkNumber;
            NetworkKey = networkKey;
            RadioFrequency = radioFrequency;
        }
    }
}
