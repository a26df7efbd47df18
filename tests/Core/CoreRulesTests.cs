/*
 * Checks the low-level helpers every profile's pages build on: little-endian byte assembly and bit
 * fields, rolling counters unwrapped into running totals, the second-based timestamp, the page
 * parser's routing, sub-page change notifications, the circular list and the event simulator's
 * timing. Each test drives one helper directly with fixed inputs and checks exact results.
 */
using System;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The bit, counter and time rules every profile's pages and calculations rest on.
    /// </summary>
    public class CoreRulesTests
    {
        [Fact]
        public void BytesAreLittleEndianAndBitFieldsReplaceTheirBits()
        {
            // Byte arguments run lowest first, so 0x34 then 0x12 gives 0x1234, and three bytes
            // give a 24-bit value.
            Assert.Equal(0x1234, BitManipulation.GetUshort(0x34, 0x12));
            Assert.Equal(-1, BitManipulation.GetShort(0xFF, 0xFF));
            Assert.Equal(0x12345678u, BitManipulation.GetUint(0x78, 0x56, 0x34, 0x12));
            Assert.Equal(0x563412u, BitManipulation.GetUint(0x12, 0x34, 0x56));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 },
                new[] { 0x12345678u.GetByte0(), 0x12345678u.GetByte1(), 0x12345678u.GetByte2(), 0x12345678u.GetByte3() });
            // The word form takes the upper half first, unlike the byte forms.
            Assert.Equal(0xAAAABBBBu, BitManipulation.GetUint((ushort)0xAAAA, (ushort)0xBBBB));
            Assert.Equal(0x1Fu, BitManipulation.GetBits((ushort)0x1F0, 4, 11));

            byte b = 0xFF;
            // Writing 5, binary 101, into bits 0 to 2 of 0xFF clears only bit 1, giving 0xFD, so
            // both bit indices are inclusive.
            BitManipulation.SetBits(ref b, 0, 2, 5);
            Assert.Equal(0xFD, b);
            Assert.Equal(5, b.GetBits(0, 2));
            // Clearing bit 7 gives 0x7D, and setting the high nibble to 3 gives 0x3D, leaving the
            // low nibble 0xD.
            BitManipulation.SetBit(ref b, 7, false);
            BitManipulation.SetHighNibble(ref b, 0x3);
            Assert.Equal(0x3D, b);
            Assert.True(b.GetBoolean(0));
            Assert.Equal(0xD, b.GetLowNibble());
        }

        /// <summary>
        /// Traced: 250 then 5 with max 255 wraps, 5 + 256 - 250 = 11, total 261; 65530, 4, 10 with
        /// max 65535 gives deltas 10 and 6, total 65546.
        /// </summary>
        [Theory]
        [InlineData(new ushort[] { 250, 5 }, 255, 11ul, 261ul)]
        [InlineData(new ushort[] { 65530, 4, 10 }, 65535, 6ul, 65546ul)]
        public void AccumulatorUnwrapsFromTheFirstSample(ushort[] samples, ushort max, ulong lastDelta, ulong total)
        {
            var accumulator = new Accumulator<ushort>();
            // The first sample only sets the starting value, so its delta is 0.
            accumulator.Accumulate(samples[0], max);
            Assert.Equal(0ul, accumulator.Delta);
            for (int i = 1; i < samples.Length; i++)
                accumulator.Accumulate(samples[i], max);

            Assert.Equal(lastDelta, accumulator.Delta);
            Assert.Equal(total, accumulator.Value);

            // After Reset the next sample counts as a first sample again, with no max given.
            accumulator.Reset();
            accumulator.Accumulate(7);
            Assert.Equal(0ul, accumulator.Delta);
            Assert.Equal(7ul, accumulator.Value);
        }

        [Fact]
        public void ByteAccumulatorRollsOverAt256()
        {
            var accumulator = new Accumulator<byte>();
            // With no max given, a byte counter wraps at 256, so going from 255 to 1 is a delta of
            // 2.
            accumulator.Accumulate(255);
            accumulator.Accumulate(1);
            Assert.Equal(2ul, accumulator.Delta);
        }

        [Fact]
        public void TimestampCountsSecondsSince1990()
        {
            var time = new Timestamp(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // 2020 lies 30 years after 1990, including 7 leap days: 10957 days of 86400 seconds
            // each.
            Assert.Equal(946684800u, time.Value);
            Assert.Equal("2020-01-01 00:00:00", time.ToString());
            Assert.True(Timestamp.Now().Value >= Timestamp.MinTime);
        }

        [Fact]
        public void ParserRoutesIndexAndSubPagesBeforePlainPages()
        {
            // An index page is registered under a value in byte 1, here 9; a page 0x46 with that
            // value decodes as the index page, and any other value decodes as the plain page.
            var parser = new PageParser();
            parser.AddPage(new RequestDataPage());
            parser.AddIndexPage(new RequestDataSharedPage(), 9);
            parser.AddSubPagedDataPage(84);
            parser.AddSubPage(84, new TemperatureSubPage());
            parser.AddSubPage(84, new BarometricPressureSubPage());

            Assert.IsType<RequestDataSharedPage>(parser.Parse(new byte[] { 0x46, 9, 0, 0, 0, 1, 2, 1 }));
            Assert.IsType<RequestDataPage>(parser.Parse(new byte[] { 0x46, 1, 0, 0, 0, 1, 2, 1 }));

            // This packet yields only SubPage1, a barometric pressure of 0x2710 = 10000 taken
            // little-endian from bytes 4 and 5; SubPage2 stays null.
            var sub = (SubPagedDataPage)parser.Parse(new byte[] { 84, 0xFF, 2, 0xFF, 0x10, 0x27, 0xFF, 0xFF });
            Assert.Equal((ushort)10000, ((BarometricPressureSubPage)sub.SubPage1).BarometricPressure);
            Assert.Null(sub.SubPage2);

            // Page 0xF0 is refused with an exception until manufacturer-specific pages are
            // allowed.
            Assert.Throws<Exception>(() => parser.Parse(new byte[] { 0xF0, 0, 0, 0, 0, 0, 0, 0 }));
            parser.AllowManufacturerSpecificPages = true;
            Assert.IsType<ManufacturerSpecificPage>(parser.Parse(new byte[] { 0xF0, 0, 0, 0, 0, 0, 0, 0 }));
        }

        [Fact]
        public void EnvironmentSubPagesNotifyTheirDecodedValues()
        {
            foreach (var page in new SubPage[] { new TemperatureSubPage(), new BarometricPressureSubPage(), new HumiditySubPage(), new WindSpeedSubPage(), new WindDirectionSubPage() })
            {
                string changed = null;
                page.PropertyChanged += (sender, e) => changed = e.PropertyName;
                // Each sub-page must raise PropertyChanged with its own class name minus the
                // SubPage suffix once Decode reads DataField.
                page.DataField = 7;
                page.Decode();

                Assert.Equal(page.GetType().Name.Replace("SubPage", ""), changed);
            }
        }

        [Fact]
        public void CircularListKeepsCyclingAfterItsOnlyItemIsReplaced()
        {
            // Removing the only item while it is current must not leave the cursor stuck: after
            // adding 2 and 3, cycling gives 2, 3, then 2 again.
            var list = new CircularList<int>();
            list.Add(1);
            list.NextOrFirst();
            list.Remove(1);
            list.Add(2);
            list.Add(3);

            list.NextOrFirst();
            Assert.Equal(2, list.CurrentItem);
            list.NextOrFirst();
            list.NextOrFirst();
            Assert.Equal(2, list.CurrentItem);
        }

        [Fact]
        public void SimulatorCountsNoMoreEventsThanTimeAllows()
        {
            // A 2.5 ms interval advanced in whole milliseconds would count a quarter too many events.
            const double interval = 2.5;
            // Sums events and interval lengths until 100 events; the counted events times the
            // interval must never exceed the elapsed time and may trail it by at most one
            // interval.
            var engine = new EventSimulatorEngine();
            engine.Start();
            double events = 0, elapsed = 0;
            while (events < 100)
            {
                var results = engine.Next(interval);
                events += results.ElapsedEvents;
                elapsed += results.IntervalLength;
            }

            Assert.InRange(elapsed - events * interval, 0, interval);
        }
    }
}
