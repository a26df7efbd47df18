/*
 * Drives a programmed geocache on the sensor channel against a display on the display channel,
 * both on one Air. The tests cover reading, programming, logging a visit, erasing, partial hints,
 * a page gap and authentication. Start sets the ID, PIN, position and hint before either device is
 * turned on, and waits until the display has the trackable ID, so each test begins with a cache
 * the display already hears. Stop closes the display before the cache. Results that arrive over
 * the air are polled with Air.WaitFor, and the cache's side is then read directly from the cache
 * object.
 */
using System;
using System.Collections.Generic;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Geocache;
using MelmeTec.Types;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A geocache on the sensor radio and a display on the other, talking over the stand-in's air.
    /// </summary>
    public class GeocacheTests
    {
        /// <summary>
        /// Programs a cache, turns both on, and returns once the display hears the cache.
        /// </summary>
        private static (GeocacheDevice cache, GeocacheDisplay display) Start(Air air)
        {
            var cache = new GeocacheDevice(air.SensorChannel, air.Network);
            cache.TrackableID.TrackableID = "GEO42";
            cache.Pin.Pin = 452367;
            cache.Pin.TotalPages = 7;
            cache.Latitude.Degrees = 45.5;
            cache.Longitude.Degrees = -73.25;
            cache.Hint.Hint = "Under the oak";
            cache.DataConfiguration.LatitudeDataEnabled = true;
            cache.DataConfiguration.LongitudeDataEnabled = true;
            // Latitude and longitude take pages 2 and 3 first, so the hint is placed from page 4,
            // the page PartialHintLeavesTheCompleteOne watches for.
            cache.DataConfiguration.HintDataEnabled = true;
            var display = new GeocacheDisplay(air.DisplayChannel, air.Network);
            cache.TurnOn();
            // Out of low power, so the cache broadcasts at 4 Hz from its next period on.
            cache.SwitchToActiveState();
            display.TurnOn();
            // TrackableID is null on the display until a page carrying it has been decoded, so
            // this is the first sign the display hears the cache.
            Assert.True(Air.WaitFor(() => display.TrackableID != null));
            return (cache, display);
        }

        private static void Stop(GeocacheDevice cache, GeocacheDisplay display)
        {
            display.Close();
            cache.Close();
        }

        [Fact]
        public void DisplayReadsTheCache()
        {
            using var air = new Air();
            var (cache, display) = Start(air);
            RequestDataPage asked = null;
            cache.RequestDataPageReceived += request => asked = request;
            bool? pinMatches = null;
            display.PinDataPageReceived += (page, matches) => pinMatches = matches;
            var allPages = false;
            display.AllGeocachePagesReceived += () => allPages = true;

            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 1 });

            // The all-pages event, the hint and a nonzero operating time are waited on together,
            // since each comes in on its own page.
            Assert.True(Air.WaitFor(() => allPages && display.Hint != null && display.BatteryStatus?.CumulativeOperatingTime > 0));
            Assert.Equal(1, asked.RequestedPageNumber);
            Assert.Equal("GEO42", display.TrackableID.TrackableID.Trim());
            Assert.True(pinMatches);
            Assert.Equal(45.5, display.Latitude.Degrees, 3);
            Assert.Equal(-73.25, display.Longitude.Degrees, 3);
            Assert.Equal("Under the oak", display.Hint.Hint);
            Stop(cache, display);
        }

        [Fact]
        public void DisplayProgramsTheCache()
        {
            using var air = new Air();
            var (cache, display) = Start(air);

            display.SendTrackableIdPage(new TrackableIdDataPage { TrackableID = "NEW1" });
            display.SendPinPage(new PinDataPage { Pin = 777, TotalPages = 5 });
            // Page number 3 is the page longitude already has after Start.
            display.SendLongitudeData(new LongitudeData { DataPageNumber = 3, Degrees = 10 });
            var hint = new HintData { Hint = "Go north" };
            // A refused hint leaves the hint and its page count as they were.
            Assert.ThrowsAny<Exception>(() => hint.Hint = new string('x', 174));
            display.SendHintData(hint);

            // Only the hint, sent last, is waited for; checking the earlier pages straight after
            // relies on the cache applying pages in the order they were sent.
            Assert.True(Air.WaitFor(() => cache.Hint.Hint == "Go north"));
            Assert.Equal("NEW1", cache.TrackableID.TrackableID.Trim());
            Assert.Equal(777u, cache.Pin.Pin);
            Assert.Equal(10, cache.Longitude.Degrees, 3);
            Stop(cache, display);
        }

        [Fact]
        public void DisplayLogsAVisit()
        {
            using var air = new Air();
            var (cache, display) = Start(air);

            // The cache in Start has no logged-visits page enabled; the check below shows that
            // receiving one turns it on.
            display.SendLoggedVisitsData(new LoggedVisitsData { DataPageNumber = 7, Timestamp = 1000, LoggedVisitCount = 3 });

            // The cache stores the visit and then broadcasts it back.
            Assert.True(Air.WaitFor(() => display.LoggedVisits?.LoggedVisitCount == 3));
            Assert.Equal(1000u, display.LoggedVisits.Timestamp);
            Assert.True(cache.DataConfiguration.LoggedVisitsDataEnabled);
            Stop(cache, display);
        }

        [Fact]
        public void DisplayErasesTheCache()
        {
            using var air = new Air();
            var (cache, display) = Start(air);
            var unprogrammed = false;
            display.UnprogrammedDeviceDetected += () => unprogrammed = true;

            display.EraseGeocache();

            // The wait covers both sides of the erase: the display noticing an unprogrammed cache
            // and the cache dropping its hint.
            Assert.True(Air.WaitFor(() => unprogrammed && !cache.DataConfiguration.HintDataEnabled));
            Assert.Equal("UNPROGRAMMED", cache.TrackableID.TrackableID);
            Assert.Equal(PinDataPage.UnprogrammedPin, cache.Pin.Pin);
            Assert.False(cache.DataConfiguration.LatitudeDataEnabled || cache.DataConfiguration.LongitudeDataEnabled);
            Stop(cache, display);
        }

        [Fact]
        public void PartialHintLeavesTheCompleteOne()
        {
            using var air = new Air();
            var (cache, display) = Start(air);
            Assert.True(Air.WaitFor(() => display.Hint != null));
            string held = null;
            // The handler reads display.Hint, not its own argument, so it captures the complete
            // hint the display still holds when a partial one arrives.
            display.PartialHintDataReceived += (hint, missed) => held = display.Hint.Hint;
            // The PIN page, asked for on the hint's first page 4, breaks into the hint's pages.
            display.DataPageReceived += page =>
            {
                // held == null stops further requests once a partial hint has been seen.
                if (page.DataPageNumber == 4 && held == null)
                    display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 1 });
            };

            Assert.True(Air.WaitFor(() => held != null));
            Assert.Equal("Under the oak", held);
            Stop(cache, display);
        }

        /// <summary>
        /// Longitude moves from page 3 to 9, so page 7 goes missing and, unanswered, stays missing;
        /// then another cache with no gap.
        /// </summary>
        [Fact]
        public void AnotherCacheDropsTheMissingPages()
        {
            using var air = new Air();
            var (cache, display) = Start(air);
            // The display asks for missing pages while the cache ignores requests, so a gap can
            // never be filled.
            display.RequestMissingPagesEnabled = true;
            cache.DataPageRequestsEnabled = false;
            byte? asked = null;
            cache.RequestDataPageReceived += request => asked = request.RequestedPageNumber;
            var allPages = false;
            display.AllGeocachePagesReceived += () => allPages = true;
            // Waiting for longitude on page 3 before moving it ensures the display has seen the
            // original layout.
            Assert.True(Air.WaitFor(() => display.Longitude != null));
            cache.Longitude.DataPageNumber = 9;
            Assert.True(Air.WaitFor(() => asked == 7));

            // Putting longitude back and changing the ID makes the display see a different cache
            // with no gap.
            cache.Longitude.DataPageNumber = 3;
            cache.TrackableID.TrackableID = "OTHER";
            Assert.True(Air.WaitFor(() => display.TrackableID.TrackableID.Trim() == "OTHER"));
            // Both are reset only after the new ID is seen, so only requests and completion for
            // the new cache count.
            asked = null;
            allPages = false;

            Assert.True(Air.WaitFor(() => allPages));
            // No request at all means page 7 was no longer asked for once the other cache was
            // heard.
            Assert.Null(asked);
            Stop(cache, display);
        }

        [Fact]
        public void CacheAnswersAnAuthenticationRequest()
        {
            using var air = new Air();
            var (cache, display) = Start(air);
            var token = new List<byte> { 1, 2, 3, 4, 5, 6, 7 };
            AuthenticationRequestPage asked = null;
            // The cache answers from inside its own request handler, so each request it hears gets
            // one response.
            cache.AuthenticationRequestPageReceived += request =>
            {
                asked = request;
                cache.SendAuthenticationResponse(new AuthenticationResponsePage { AuthenticationToken = new BindableByteArray(token) });
            };
            bool? wasRequested = null;
            display.AuthenticationResponsePageReceived += (page, requested) => wasRequested = requested;

            display.SendAuthenticationRequest(new AuthenticationRequestPage { SerialNumber = 12345 });

            // Waiting for requested == true, not just any response, ties the response to the
            // display's own request.
            Assert.True(Air.WaitFor(() => wasRequested == true));
            Assert.Equal(token, display.AuthenticationResponse.AuthenticationToken);
            Assert.Equal(12345u, asked.SerialNumber);
            // Each request carries the display's own nonce, whatever the caller's page held.
            ushort nonce = asked.Nonce;
            asked = null;
            display.SendAuthenticationRequest(new AuthenticationRequestPage { Nonce = 0xBEEF, SerialNumber = 12345 });
            Assert.True(Air.WaitFor(() => asked != null));
            Assert.Equal(nonce, asked.Nonce);
            Stop(cache, display);
        }
    }
}
