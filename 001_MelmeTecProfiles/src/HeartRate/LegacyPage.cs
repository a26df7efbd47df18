/*
 * Encodes the default data page, then overwrites its first four bytes with random bytes drawn once
 * in the constructor, so every transmission from one instance repeats the same four values.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.HeartRate
{
    [DisplayName("Legacy Data")]
    public class LegacyPage : DefaultDataPage
    {
        private readonly Random rand;
        private readonly byte[] randomInit = new byte[4];

        public LegacyPage()
        {
            this.rand = new Random();
            rand.NextBytes(randomInit);
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);

            Array.Copy(randomInit, txBuffer, 4);
        }
    }
}
