/*
 * Drives the application window shared through the VwcWindow fixture, which xUnit creates once for
 * all tests in this class. Each test opens pages, runs script in the embedded browser and reads
 * element text. It then checks the window, the game's route and player, the ANT sensor objects and
 * the files on disk. Because the window is shared, tests put back what they change: the power
 * sensor interval, the debug toggle, the open menu and the working directory. Form state is read
 * on the UI thread through OnUi, and anything that arrives later is polled with Air.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using VWC.ANT;
using VWC.Components;
using Xunit;

namespace Tests
{
    public class VwcTests : IClassFixture<VwcWindow>
    {
        private readonly VwcWindow w;

        public VwcTests(VwcWindow window)
        {
            w = window;
        }

        /// <summary>
        /// Parsing with the invariant culture means a shown value such as "12.5" reads the same
        /// whatever the machine's locale.
        /// </summary>
        private double Number(string id)
        {
            return double.Parse(w.Text(id), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void PageAddressDrivesGameState()
        {
            w.Open("game.php");
            Route first = w.Form.GetGame().GetRoute();
            w.Open("game.php");
            Assert.NotNull(first);
            // Opening game.php again must build a new route, so loading that page address is what
            // starts a fresh game.
            Assert.NotSame(first, w.Form.GetGame().GetRoute());
            w.Open("GameDashboard.php");
            // The dashboard page puts the window into borderless mode; the style is read through
            // OnUi and polled, since it changes after navigation.
            Assert.True(Air.WaitFor(() => w.OnUi(() => w.Form.FormBorderStyle) == FormBorderStyle.None));
        }

        [Fact]
        public void LoginFieldsFilledFromSettings()
        {
            w.Open("login.html");
            // The inputs are polled because they are filled from settings some time after the page
            // is opened.
            Assert.True(Air.WaitFor(() => (string)w.Eval("document.getElementById('email').value") == "rider@example.org"
                && (string)w.Eval("document.getElementById('password').value") == "secret"));
        }

        [Fact]
        public void AntStatusReachesConnectPage()
        {
            w.Open("ANTconnect.php");
            // Each status field must show the extended device number of the matching sensor object
            // in the fixture; the longer limit of 10000 allows for all five values to arrive.
            Assert.True(Air.WaitFor(() => w.Text("hr") == "72" && w.Text("power") == "200"
                && w.Text("hrstatus") == w.Heart.ExtendedDeviceNumber.ToString()
                && w.Text("bpstatus") == w.Power.ExtendedDeviceNumber.ToString()
                && w.Text("fqstatus") == w.Trainer.ExtendedDeviceNumber.ToString(), 10000));
        }

        [Fact]
        public void GoMainScreenLoadsDashboard()
        {
            w.Open("ANTconnect.php");
            w.Eval("document.getElementById('dashboard').click()");
            Assert.True(Air.WaitFor(() => (string)w.Eval("document.title") == "Dashboard"));
        }

        [Fact]
        public void RideRecordsSpeedDistanceAndPosition()
        {
            w.StartRide();
            Route route = w.Form.GetGame().GetRoute();
            Assert.Equal("72", w.Text("heartrate"));
            Assert.Equal("90", w.Text("cadence"));
            Assert.Equal("200", w.Text("watt"));
            // The first track segment climbs 2 m in 100 m: 2 %.
            Assert.True(Air.WaitFor(() => w.Text("slope") == "2"));
            // Speed is compared with the player's own model for a 2 % slope at 200 W, multiplied
            // by 3.6 to turn m/s into km/h, to six decimal places.
            Assert.Equal(w.Form.GetPlayer().calcSpeedForWatt(2, 200) * 3.6, Number("speed"), 6);
            Assert.InRange(Number("altitude"), 400, 402);
            // Metres follow the time ridden since the start, a few seconds at most.
            Assert.InRange(route.GetDistanceMeter(), 0.01, 60);
            Assert.Equal(route.GetDistanceMeter(), Number("meters"), 1);
        }

        [Fact]
        public void ChangeWattReachesTrainer()
        {
            w.Open("game.php");
            w.Eval("document.getElementById('harder').click()");
            Assert.True(Air.WaitFor(() => w.Text("targetwatt") != "-"));
            // The trainer's target power is four times the shown watts, so a shown 150 must arrive
            // as 600.
            ushort target = (ushort)(int.Parse(w.Text("targetwatt")) * 4);
            Assert.True(Air.WaitFor(() => w.Trainer.ControlTargetPower?.TargetPower == target));
        }

        [Fact]
        public void StoppedPedallingPowerGoesStale()
        {
            ANT_BikePower ant = ANT_BikePower.GetInstance();
            Assert.True(Air.WaitFor(() => ant.GetCurrentPower() == 200));
            // No events count up while the pages keep coming: the last power goes stale after 3 s.
            w.Power.SensorTimeInterval = 0;
            try
            {
                // The longer limit of 8000 leaves room for the 3 s stale time plus the time the
                // pages take to arrive.
                Assert.True(Air.WaitFor(() => ant.GetCurrentPower() == -1, 8000));
            }
            finally
            {
                // The interval is restored in finally so that a failed wait still leaves the
                // shared power sensor counting for later tests.
                w.Power.SensorTimeInterval = 2;
            }
            Assert.True(Air.WaitFor(() => ant.GetCurrentPower() == 200));
        }

        [Fact]
        public void EndRideWritesGpxAndReturnsJson()
        {
            w.StartRide();
            // Going back one second lets a GPX file written during this ride pass the time filter
            // below even if file times are coarse.
            DateTime started = DateTime.Now.AddSeconds(-1);
            // The title holds &, a backslash and quotes; the four backslashes in C# become two in
            // the script literal and one in the page.
            w.Eval("document.getElementById('title').value = 'Test & \\\\ \"ride\"'; endRide()");
            Assert.True(Air.WaitFor(() => w.Eval("RideResult") != null));
            Assert.Equal("Test & \\ \"ride\"", w.Eval("JSON.parse(RideResult).name"));
            Assert.Contains("\"PosLat\": 47.0", (string)w.Eval("RideResult"));
            // No Strava token: nothing is uploaded and the ride is still returned.
            string gpx = Directory.GetFiles("gpx").Single(f => File.GetLastWriteTime(f) >= started);
            string text = File.ReadAllText(gpx);
            // In the GPX the ampersand and quotes are XML-escaped, while the backslash is kept as
            // it is.
            Assert.Contains("<name>Test &amp; \\ &quot;ride&quot;</name>", text);
            Assert.Contains("<trkpt lat=\"47.0", text);
            Assert.Contains("<power>200</power>", text);
        }

        [Fact]
        public void RideWithNoPointYetGivesPositionZero()
        {
            Route route = new Route(w.Form.GetPlayer());
            route.Start();
            // A started route with no recorded point still writes PosLat and PosLon, both as 0.
            Assert.Contains("\"PosLat\": 0, \"PosLon\": 0,", route.RideToJSON());
        }

        [Fact]
        public void FirstPositionedPointInSecondZeroIsKept()
        {
            Route route = new Route(w.Form.GetPlayer());
            route.Start();
            // ValueStack is private, so reflection is used to reach the list and plant points in
            // it directly.
            var points = (List<RouteTimePoint>)typeof(Route).GetField("ValueStack", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(route);
            DateTime minute = new DateTime(2026, 12, 13, 10, 0, 0);
            points.Add(new RouteTimePoint { time = minute.AddSeconds(-1), power = 80 });
            points.Add(new RouteTimePoint { time = minute, power = 120, position = new RoutePosition { Lat = 47, Lng = 8 } });
            // One point falls a second before the minute with power 80 and no position, the next
            // falls on the minute with 120 and a position. The single data row shows both counted
            // in second zero, power averaged to 100, with the positioned point's 47 and 8 kept.
            Assert.Contains("\"data\": [[0,0,0,100,47,8,0,0,0]]", route.RideToJSON());
            Assert.Contains("<trkpt lat=\"47\"", File.ReadAllText(route.SaveRouteToGPXFile()));
        }

        [Fact]
        public void FailedPositionCallbackDoesNotStopTicks()
        {
            w.StartRide();
            // The real callback is saved as Real, and the replacement counts its calls and returns
            // a value that is not a position.
            w.Eval("Real = VWC_getPosition; Failed = 0; VWC_getPosition = function () { Failed++; return 'no position'; }");
            // More than one call shows that ticks kept running after a failed callback.
            Assert.True(Air.WaitFor(() => Convert.ToInt32(w.Eval("Failed")) > 1));
            // Resetting heartrate to '-' and then waiting for 72 shows the ticks update the page
            // again once the real callback is back.
            w.Eval("VWC_getPosition = Real; show('heartrate', '-')");
            Assert.True(Air.WaitFor(() => w.Text("heartrate") == "72"));
        }

        [Fact]
        public void KeysReachWindowActions()
        {
            FormBorderStyle state = w.OnUi(() => w.Form.FormBorderStyle);
            // The first key must change the border style from the value captured just before, read
            // on the UI thread.
            ChromiumWebBrowserKeys(0x7A);
            Assert.True(Air.WaitFor(() => w.OnUi(() => w.Form.FormBorderStyle) != state));

            // The next key opens the context menu, which is then closed so that later tests start
            // without it.
            ChromiumWebBrowserKeys(0x1B);
            Assert.True(Air.WaitFor(() => w.OnUi(() => w.Form.ContextMenuStrip.Visible)));
            w.OnUi(() => { w.Form.ContextMenuStrip.Close(); return 0; });

            w.Open("login.html");
            // With debug toggled, the key sent next reloads the page, which leaves marker
            // undefined; debug is toggled back afterwards.
            w.Eval("marker = 1");
            w.Form.ToggleDebug();
            ChromiumWebBrowserKeys(0x52);
            Assert.True(Air.WaitFor(() => (string)w.Eval("typeof marker") == "undefined"));
            w.Form.ToggleDebug();

            // X asks first; answering No keeps the window open.
            ChromiumWebBrowserKeys(0x58);
            Assert.True(Air.WaitFor(() => w.OnUi(() => Application.OpenForms.Count) > 1));
            // OpenForms[1] is the confirmation dialog, and setting its DialogResult closes it with
            // No.
            w.OnUi(() => Application.OpenForms[1].DialogResult = DialogResult.No);
            Assert.True(Air.WaitFor(() => w.OnUi(() => Application.OpenForms.Count) == 1));
            Assert.True(w.OnUi(() => w.Form.Visible));
        }

        private void ChromiumWebBrowserKeys(int key)
        {
            // Only a raw key-down event is sent, with no matching key-up or char event.
            w.Form.GetBrowser().SendKeyEvent(KeyType.RawKeyDown, key);
        }

        [Fact]
        public void PageReadsSettingAndElapsedTime()
        {
            w.StartRide();
            Assert.True(Air.WaitFor(() => w.Text("rider") == "rider@example.org"));
            w.Eval("document.getElementById('time').click()");
            Assert.True(Air.WaitFor(() => w.Text("elapsed") != "-"));
            // Elapsed is first polled until it is no longer '-', then must parse as a number from
            // 1 to 10000.
            Assert.InRange(Number("elapsed"), 1, 10000);
        }

        [Fact]
        public void UpdaterDownloadsFromLocalServer()
        {
            // A fresh temp directory holding an old VWC.exe becomes the working directory, so the
            // update writes there.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string cwd = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "VWC.exe"), "old program");
            // A bare HTTP responder: the browser stand-in's encodings upset an in-process HttpListener.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader request = new StreamReader(stream);
                        // Header lines are read until the blank line that ends the request, and
                        // the reply is a fixed 11-byte body.
                        while (request.ReadLine().Length > 0)
                        {
                        }
                        byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 11\r\nConnection: close\r\n\r\nnew program");
                        stream.Write(response, 0, response.Length);
                    }
                }
            });
            try
            {
                Directory.SetCurrentDirectory(dir);
                w.Open("game.php");
                // The trailing 0 makes the evaluated script end in a plain number instead of the
                // call's return value.
                w.Eval("external.startUpdate('http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/VWC.exe'); 0");
                Assert.True(Air.WaitFor(() => w.Text("update") == "finished"));
            }
            finally
            {
                // The working directory and the listener are restored even if the wait fails;
                // stopping the listener ends the accept loop by making its pending accept throw.
                Directory.SetCurrentDirectory(cwd);
                server.Stop();
            }
            // The download replaces VWC.exe, and the previous file is kept under update/old.
            Assert.Equal("new program", File.ReadAllText(Path.Combine(dir, "VWC.exe")));
            Assert.Equal("old program", File.ReadAllText(Path.Combine(dir, "update", "old", "VWC.exe")));
        }
    }
}
