using System.Linq;
using MelmeTec.Profiles.Geocache;
using Xunit;

namespace Tests
{
    public class GeocacheRulesTests
    {
        /// <summary>
        /// The hint's pages 5-8 carry "Under ", "the ol", "d oak " and "tree"; the builder gets the
        /// listed page numbers, where 80 stands for a page that is not a hint page.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 5, 6, 7, 8 }, "success: Under the old oak tree")]
        [InlineData(new byte[] { 5, 5, 6, 7, 8 }, "success: Under the old oak tree")]
        [InlineData(new byte[] { 5, 7, 8 }, "partial: Under d oak tree, missed 6")]
        [InlineData(new byte[] { 5, 6, 80 }, "failure: Under the ol")]
        public void HintIsRebuiltFromItsPages(byte[] received, string outcome)
        {
            var hint = new HintData { Hint = "Under the old oak tree", FirstPageNumber = 5 };
            hint.ProgramData();
            var builder = new ReceivedHintBuilder();
            string result = null;
            builder.HintBuildSuccess += text => result = "success: " + text;
            builder.HintBuildPartialSuccess += (text, missed) => result = $"partial: {text}, missed {string.Join(",", missed)}";
            builder.HintBuildFailure += text => result = "failure: " + text;

            foreach (var number in received)
            {
                var buffer = new byte[8];
                hint.Pages.FirstOrDefault(p => p.DataPageNumber == number)?.Encode(buffer);
                buffer[0] = number;
                builder.ReceiveMessage(buffer);
            }

            Assert.Equal(outcome, result);
        }

        /// <summary>
        /// Hint pages start after the trackable ID and PIN pages, and a hint whose UTF-8 bytes fill
        /// its last page gets one more so that it ends in a zero byte.
        /// </summary>
        [Theory]
        [InlineData("", new byte[] { 2 })]
        [InlineData("Six ch", new byte[] { 2, 3 })]
        [InlineData("ééééé", new byte[] { 2, 3 })]
        public void HintPagesAreNumberedFromTheFirstProgrammablePage(string text, byte[] pageNumbers)
        {
            var hint = new HintData { Hint = text };
            hint.ProgramData();

            Assert.Equal(pageNumbers, hint.Pages.Select(p => p.DataPageNumber));
            Assert.Equal(0, hint.Pages.Last().Data[5]);
        }

        [Fact]
        public void HintTakesTheFirstRunOfFreePages()
        {
            using var air = new Air();
            var cache = new GeocacheDevice(air.SensorChannel, air.Network);
            cache.DataConfiguration.LatitudeDataEnabled = true;
            cache.DataConfiguration.LongitudeDataEnabled = true;
            cache.DataConfiguration.LoggedVisitsDataEnabled = true;
            // Pages 2, 4 and 5 are taken and page 3 is free: too short for a two-page hint.
            cache.Longitude.DataPageNumber = 5;
            cache.Hint.Hint = "Two pages";

            cache.DataConfiguration.HintDataEnabled = true;

            Assert.Equal(6, cache.Hint.FirstPageNumber);
            Assert.Equal(2, cache.Latitude.DataPageNumber);
            Assert.Equal(4, cache.LoggedVisits.DataPageNumber);
        }

        /// <summary>
        /// Pages 2 and 3 are taken, which leaves 28 pages: too few for a 29-page hint.
        /// </summary>
        [Fact]
        public void HintWithNoRoomCanStillBeEnabled()
        {
            using var air = new Air();
            var cache = new GeocacheDevice(air.SensorChannel, air.Network);
            cache.DataConfiguration.LatitudeDataEnabled = true;
            cache.DataConfiguration.LongitudeDataEnabled = true;
            cache.Hint.Hint = new string('x', 170);

            Assert.Null(Record.Exception(() => cache.DataConfiguration.HintDataEnabled = true));
        }

        [Fact]
        public void DecodedTrackableIdEncodesAgain() => PageAssert.RoundTrips(new TrackableIdDataPage { TrackableID = "GEO42" });
    }
}
