using System;
using System.ComponentModel;
using MelmeTec.Utils;


namespace MelmeTec.Profiles.BikeSpeed
{

    /// <summary>
    /// Provides access to values in the legacy bike speed sensor data page.
    /// </summary>
    [DisplayName("Legacy Data")]
    public class LegacyPage : DefaultDataPage
    {

        private readonly Random rand;
        private readonly byte[] randomInit = new byte[4];

        /// <summary>
        /// Construct the legacy bike speed data page.
        /// </summary>
        public LegacyPage()
        {
            rand = new Random();
            // The random bytes are drawn once per page, so the first four bytes stay the same for
            // the life of the instance.
            rand.NextBytes(randomInit);
        }

        /// <inheritdoc />
        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            // This overwrites bytes 0 to 3, including the page number, with the fixed random
            // bytes. Only bytes 4 to 7 carry speed data.
            Array.Copy(randomInit, txBuffer, 4);
        }
    }
}
