/*
 * Records one ride. A timer calls Tick, which samples the player's heart rate, cadence and power,
 * turns power into speed, distance, XP and running time, sends these to the page and stores one
 * RouteTimePoint per tick once the page returns the position. SaveRouteToGPXFile writes the points
 * as a GPX track and records the file path, which UploadFileToStrava needs. RideToJSON builds a
 * per-second summary. The TickRunning flag, together with lock(this), keeps the readers and the
 * asynchronous tick callback from working on ValueStack at the same time.
 */
using VWC.ANT;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Net;
using System.Text;

namespace VWC.Components
{
    public class Route
    {
        string name = "";
        DateTime time_start;
        DateTime lastTick;
        DateTime lastPaused;
        string filename = "";
        double Distance = 0;
        /// <summary>
        /// One point per completed tick, in time order. It grows for the whole ride and is read by
        /// the GPX, JSON and pause logic.
        /// </summary>
        List<RouteTimePoint> ValueStack;
        Player myPlayer;
        /// <summary>
        /// XP earned since the last upload to the page. Player_XPTotal holds the XP already moved
        /// out of this value.
        /// </summary>
        double Player_XP = 0.00;
        double Player_XPTotal = 0.00;
        DateTime Player_lastXPupdate;
        double ElevationGain = 0.00;
        double currentSlope = 0.00;
        double currentElevation = 0.00;
        bool started = false;
        /// <summary>
        /// Paused milliseconds summed over finished pauses. The pause in progress is subtracted
        /// separately in Tick.
        /// </summary>
        double TotalTimePaused = 0;
        int TotalTimeRunning   = 0;
        /// <summary>
        /// Starts true, so the first movement closes the "pause" that began at Start.
        /// </summary>
        bool isPause = true;
        bool hasEnded=false;
        /// <summary>
        /// Tracks coasting when power drops to zero. BreakingCurrentSpeed decays each tick instead
        /// of dropping straight to zero.
        /// </summary>
        int BreakingTicks = 1;
        double BreakingCurrentSpeed = 0.00;//last speed when pausing/no power input -> breaking
        /// <summary>
        /// Set while a tick, or a save or JSON build, uses the data. It is cleared by the tick's
        /// final continuation, which runs on another thread.
        /// </summary>
        bool TickRunning = false;
        string user_stravaToken= "";
        int timezoneVirtual=0;

        double watts_max = 0;
        public Route(Player player)
        {
            ValueStack = new List<RouteTimePoint>();
            myPlayer = player;
        }
        /// <summary>
        /// Called from Tick once the page reports it is running. Setting lastPaused to the start
        /// time makes the wait before the first movement count as paused time.
        /// </summary>
        public void Start()
        {
            time_start = DateTime.Now;
            Player_lastXPupdate = DateTime.Now;
            lastPaused = time_start;
            lastTick = time_start;
            started = true;
            myPlayer.setTargetWatt(100);
        }
        public void Stop()
        {
            hasEnded = true;
        }
        /// <summary>
        /// Milliseconds since Start, with pauses included.
        /// </summary>
        public int GetTotalTimeElapsed()
        {            
            return (int)((DateTime.Now-time_start).TotalMilliseconds);
        }

        public int GetTotalTimeRunning()
        {   
            return TotalTimeRunning;
        }
        public void SetUserStravaToken(string token)
        {
            user_stravaToken = token;
        }
        public void SetTimezoneVirtual(int timezoneVirtual)
        {
            this.timezoneVirtual = timezoneVirtual;
        }
        /// <summary>
        /// Keeps the first point of each new clock second; later points in the same second are
        /// dropped. A point with zero latitude at a new second is not kept, but its power is held
        /// and averaged into the next kept point. Example: held powers 100 and 200, then a kept
        /// point with 300, gives (100+200+300)/3 = 200. Seconds are compared by the Second field
        /// only.
        /// </summary>
        List<RouteTimePoint> GetDownsampledRoute()
        {
            //Every one second only
            List<RouteTimePoint> returnList = new List<RouteTimePoint>();
            DateTime LastSec = new DateTime();
            bool first=true;
            RouteTimePoint tmppoint = new RouteTimePoint();
            //Average off Power etc of this second
            List<RouteTimePoint> StackOfThisSecond = new List<RouteTimePoint>();

            foreach (RouteTimePoint item in ValueStack)
            {
                // Passes for the first point, and afterwards only when the clock second differs
                // from that of the last kept point.
                if (!(!first && item.time.Second == LastSec.Second)) { 
                    if (item.position.Lat == 0)
					{
                        StackOfThisSecond.Add(item);
                        continue;
					}
                    first = false;

                    tmppoint.position = item.position;
                    tmppoint.elevation = item.elevation;
                    //Calc average of this second and take values to use tick
                    tmppoint.power = item.power;
                    tmppoint.heartrate = item.heartrate;
                    tmppoint.cadence = item.cadence;
                    tmppoint.meters = item.meters;
                    tmppoint.time = item.time;
                    tmppoint.milliseconds = item.milliseconds;
                    tmppoint.speed = item.speed;
                    LastSec = item.time;

                    double power_sum = item.power;
                    foreach (RouteTimePoint point in StackOfThisSecond)
                    {
                        power_sum += point.power;
                    }
                    tmppoint.power = (power_sum / (StackOfThisSecond.Count + 1));
                    StackOfThisSecond = new List<RouteTimePoint>(); //reset stack

                    returnList.Add(tmppoint);
                }                
            }
            return returnList;
        }
        /// <summary>
        /// Without a list this serialises all of ValueStack. Each point becomes [ms, heart rate,
        /// cadence, power, lat, lng, meters, elevation, speed]. Metres are rounded to 2 decimals
        /// (12.347 gives 12.35), and elevation and speed to 1 decimal (5.26 gives 5.3). The string
        /// is built by concatenation, so its cost grows with the number of points.
        /// </summary>
        string DataPointsToJson(List<RouteTimePoint> values)
        {
            List<RouteTimePoint> stack = ValueStack;
            if (values != null) stack = values;
            string rtn = "[";
            for (int i = 0; i < stack.Count; i++)
            {
                RouteTimePoint point = stack.ElementAt(i);
                if(i>0) rtn += ",";
                rtn +=  "[" + point.milliseconds + "," + point.heartrate + "," + point.cadence
                                   + "," + point.power + "," + point.position.Lat + "," + point.position.Lng + "," + Math.Round(point.meters*100)/100
                                   + "," + Math.Round(point.elevation*10)/10
                                   + "," + Math.Round(point.speed*10)/10
                                   + "]";
            }
            return rtn + "]";
        }
        public string GetRouteName()
        {
            if(name.Length>0)
                return name;
            else
                return "Route with no name";
        }
        public double GetDistanceMeter()
        {
            return Distance;
        }

        /// <summary>
        /// Distance is in metres and time in milliseconds, so metres*1000/ms gives m/s, and *3.6
        /// gives km/h. Example: 1000 m in 200000 ms gives 5 m/s, which is 18 km/h. Zero time yields
        /// Infinity or NaN, which the check turns into 0.
        /// </summary>
        public double GetSpeed(bool RunningSpeed=true)
		{
            int time = 0;
            if(RunningSpeed)
                time = GetTotalTimeRunning();
            else
                time = GetTotalTimeElapsed();
            double speedKMH = (GetDistanceMeter()*1000 / time*3.6);
			if (speedKMH <= 0 || double.IsNaN(speedKMH) || double.IsInfinity(speedKMH))
				return 0;
            return speedKMH;
        }
        public void SetRouteName(string title)
        {
            name = title;
        }


        /// <summary>
        /// Formats the value as a GPX timestamp with a Z suffix. Callers must shift local time to
        /// UTC first.
        /// </summary>
        string GetDateTimeStringForGPX(DateTime dt)
        {
            return dt.Year + "-" + Helper.addZeroIfNeeded(dt.Month) + "-" + Helper.addZeroIfNeeded(dt.Day)
                + "T" + Helper.addZeroIfNeeded(dt.Hour) + ":" + Helper.addZeroIfNeeded(dt.Minute) + ":" + Helper.addZeroIfNeeded(dt.Second) + "Z";
        }
        string GetDateTimeStringForFilename(DateTime dt)
        {
            return Helper.GetDateTimeString(dt);
        }
		/// <summary>
		/// Waits inside the lock until no tick is running, then holds the flag while building the
		/// lines. The tick callback does not take the lock, so it can still finish and clear the
		/// flag. The flag is released before the file write. A file is named after the ride's start
		/// time, so saving again for the same ride overwrites it.
		/// </summary>
		public string SaveRouteToGPXFile()
        {
            lock (this)
            {
                //Wait for Timer
                while (TickRunning)
                {
                    Thread.Sleep(1);
                }
                TickRunning = true;
                // The thread culture is switched to a "." decimal separator so that the doubles
                // concatenated below are valid XML numbers in any locale. The change stays on this
                // thread after the method returns.
                CultureInfo newCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
                newCulture.NumberFormat.NumberDecimalSeparator = ".";
                Thread.CurrentThread.CurrentCulture = newCulture;

                //Check if dir exist, if not create it
                string dir = ".\\gpx\\";
                if (!File.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                //Calculate the time shift
                double timezoneshift = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalSeconds;

                // Subtracting the UTC offset turns local times into UTC. Example: an offset of
                // +7200 s maps local 14:00:05 to 12:00:05Z.
                var FilenamePath = dir + GetDateTimeStringForFilename(time_start) + ".gpx";
                List<string> lines = new List<string>();
                lines.Add("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                lines.Add("<gpx creator=\"VirtualWorldCycle\" version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd http://www.garmin.com/xmlschemas/GpxExtensions/v3 http://www.garmin.com/xmlschemas/GpxExtensionsv3.xsd http://www.garmin.com/xmlschemas/TrackPointExtension/v1 http://www.garmin.com/xmlschemas/TrackPointExtensionv1.xsd\" xmlns:gpxtpx=\"http://www.garmin.com/xmlschemas/TrackPointExtension/v1\" xmlns:gpxx =\"http://www.garmin.com/xmlschemas/GpxExtensions/v3\">");
                //md = metadata
                lines.Add("<metadata>\r\n<time>" + GetDateTimeStringForGPX(time_start.AddSeconds(timezoneshift*-1)) + "</time>\r\n</metadata>\r\n");
                lines.Add("<trk>");
                // The route name is XML-escaped because it is free text.
                lines.Add("<name>" + System.Security.SecurityElement.Escape(GetRouteName()) + "</name>");
                lines.Add("<trkseg>");
                DateTime lastpoint = new DateTime();

                bool firstpoint=true;
                foreach (RouteTimePoint item in ValueStack)
                {
                    // Same one-point-per-Second rule as GetDownsampledRoute. The Lat check below
                    // stops leading 0,0 positions from being written.
                    if (!(!firstpoint && item.time.Second == lastpoint.Second)){
                        //XML Import not working with 0;0 points at the beginning
                        if (item.position.Lat != 0)
                        {
                            firstpoint = false;
                            lines.Add("<trkpt lat=\"" + item.position.Lat + "\" lon=\"" + item.position.Lng + "\">");
                            lines.Add("<ele>" + item.elevation + "</ele>\n<time>" + GetDateTimeStringForGPX(item.time.AddSeconds(timezoneshift*-1)) + "</time>");
                            lines.Add("<extensions>");
                            lines.Add("<power>" + item.power + "</power>");
                            lines.Add("<distance>" + item.meters + "</distance>");
                            lines.Add("<gpxtpx:TrackPointExtension>\n<gpxtpx:hr>" + item.heartrate + "</gpxtpx:hr>\n<gpxtpx:cad>" + item.cadence + "</gpxtpx:cad>\n</gpxtpx:TrackPointExtension>");
                            lines.Add("</extensions>");
                            lines.Add("</trkpt>");
                            lastpoint = item.time; //For calc the Second
                        }
                    }
                }
                lines.Add("</trkseg>");
                lines.Add("</trk>");
                lines.Add("</gpx>");
                TickRunning = false;        //free Timer
                VirtualWorldCycle.getSingleton().DebugOutput("Saved GPX to " + FilenamePath);
                // The path is stored only after the write succeeds, so UploadFileToStrava still
                // sees an empty path if the write throws.
                File.WriteAllLines(FilenamePath, lines.ToArray());
                filename = FilenamePath;

			}
			return filename;
        }
        /// <summary>
        /// Builds the ride summary sent to the page. Its position is ValueStack's last point, or 0
        /// when no tick has stored a point yet.
        /// </summary>
        public string RideToJSON()
        {
            // Uses the same wait on TickRunning and the same "." culture as SaveRouteToGPXFile.
            // Here the route data is the per-second downsampled list, not every tick.
            string json="";
            lock (this)
            {
                while (TickRunning)
                {
                    Thread.Sleep(1);
                }
                TickRunning = true;
                CultureInfo newCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
                newCulture.NumberFormat.NumberDecimalSeparator = ".";
                Thread.CurrentThread.CurrentCulture = newCulture;
                //Convert all points to json, one value per second
                string route = DataPointsToJson(GetDownsampledRoute());
                TimeZone localZone = TimeZone.CurrentTimeZone;
                TimeSpan difference = localZone.GetUtcOffset(DateTime.Now);
                // The start date is seconds since 1970 taken from the local start time. The
                // player's offset is sent separately in timezoneplayer. XPtotal adds the XP not
                // yet moved to the player to the XP already moved.
                json = "{ \"name\": " + System.Web.HttpUtility.JavaScriptStringEncode(GetRouteName(), true) + ", \"data\": " + route + ", \"distance\": " + Distance
                       + ", \"elegain\": " + ElevationGain + ", \"timerunning\": " + GetTotalTimeRunning() + ", \"timeelapsed\": " + GetTotalTimeElapsed()
                       + ", \"speed\": " + GetSpeed(true)
                       + ", \"startdate\": " + (int)(new TimeSpan(time_start.Ticks - new DateTime(1970, 1, 1).Ticks).TotalSeconds)
                       + ", \"timezoneplayer\": "+difference.TotalSeconds
                       + ", \"timezonevirtual\": "+ timezoneVirtual
                       +", \"XPrest\": " + Player_XP + ", \"XPtotal\": " + (Player_XP+Player_XPTotal)
                       +", \"PosLat\": " + ValueStack.LastOrDefault().position.Lat
                       +", \"PosLon\": " + ValueStack.LastOrDefault().position.Lng
                       +", \"watts_max\": " + watts_max
                       +"}";
                TickRunning = false;
            }
            return json;
		}
        /// <summary>
        /// With no Strava token there is nothing to do, and this counts as success. Without a saved
        /// GPX file it throws. A WebException is logged, together with the response body when there
        /// is one, and returns false. Any other exception passes to the caller.
        /// </summary>
        public bool UploadFileToStrava()
		{
            if (user_stravaToken.Length <= 0)
            {
                return true;
            }
            if (filename.Length <= 0)
                throw new Exception("Must Save File before Uploading To Strava");
            // Sets TLS 1.2 for the whole process, since ServicePointManager is global.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (var client = new WebClient())
            {
                try
                {
                    client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                    client.Headers.Add("Content-Type", "application/octet-stream");
                    string url = "https://www.strava.com/api/v3/uploads";
                    // The route name is URL-escaped. The activity is uploaded as a GPX virtual
                    // ride.
                    url += "?access_token=" + user_stravaToken + "&name=" + Uri.EscapeDataString(GetRouteName()) + "&data_type=gpx&activity_type=virtualride";
                    byte[] response = client.UploadFile(url, filename);
                    VirtualWorldCycle.getSingleton().DebugOutput(System.Text.Encoding.Default.GetString(response));
                }
                catch (WebException ex)
                {
                    VirtualWorldCycle.getSingleton().DebugOutput("error connecting to strava " + ex);
                    if (ex.Response != null)
                    {
                        StreamReader stream = new StreamReader(ex.Response.GetResponseStream());
                        VirtualWorldCycle.getSingleton().DebugOutput(stream.ReadToEnd());
                        stream.Close();
                    }
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Called repeatedly by a timer. Each call samples the sensors, advances distance, XP and
        /// pause time, pushes the values to the page, then asks the page for the position. The busy
        /// flag stays set until that async callback ends (even by a throw), so at most one tick is
        /// in flight.
        /// </summary>
        public void Tick()
        {
            // The flag is read before the lock, so a timer firing while the previous tick's
            // callback is still pending simply skips this tick.
            if (TickRunning || hasEnded)
            {
                return;
            }

            lock (this)
			{
                TickRunning = true;
                DateTime ts = DateTime.Now;
				IFormatProvider iformatprovider = VirtualWorldCycle.GetFormatProvider();
				ChromiumWebBrowser b = VirtualWorldCycle.getSingleton().GetBrowser();

				if (!started)
				{                    
                    // Polls the page until it reports it is running. The flag is cleared after the
                    // callback, whatever happens in it.
                    WebBrowserExtensions.EvaluateScriptAsync(b, " !(typeof SiteIsRunning === 'undefined' || SiteIsRunning==false)").ContinueWith(t =>
                    {
                        if (t.Result.Success){
                            if((bool)t.Result.Result)
                                this.Start();
                        }
                    }).ContinueWith(t => TickRunning = false);
                    return;
				}
				//Save and prepare data for GPS File
                RouteTimePoint newpoint = new RouteTimePoint
                {
                    cadence = myPlayer.GetCadence(),
                    heartrate = myPlayer.GetHeartrate(),
                    power = myPlayer.GetPower(),
                    meters = this.Distance,
                    elevation = currentElevation,
                    milliseconds = this.GetTotalTimeElapsed(),
                    time = DateTime.Now
                };

				// The maximum is taken before the debug override, so overridden watts never reach
				// watts_max.
				if (newpoint.power > watts_max)
					watts_max = newpoint.power;
				//Watt Override, just for debug
				if (VirtualWorldCycle.getSingleton().getPowerOverrideValue() >= 0)
                    newpoint.power = VirtualWorldCycle.getSingleton().getPowerOverrideValue();

                //Calc Speed in M/S
                double currentspeed_mps = myPlayer.calcSpeedForWatt(currentSlope, newpoint.power);

				// No power gives zero speed here, but the coasting block below may replace it.
				if (currentspeed_mps < 0.001 || newpoint.power <= 0) //Prevent the scene from moving
                    currentspeed_mps = 0;

                //Added driving simulation
                if (newpoint.power <= 0)
				{
                    // Coasting: speed falls by 2.5% per tick and drops to 0 below 0.83 m/s. From
                    // 10 m/s this takes 99 ticks, since 0.975^98*10 is about 0.84 and 0.975^99*10
                    // is about 0.82.
                    BreakingTicks++;
                    BreakingCurrentSpeed *= 0.975;
                    if (BreakingCurrentSpeed < 0.83) //ca 3km/h
                        BreakingCurrentSpeed = 0;       //Stop completly
                    currentspeed_mps = BreakingCurrentSpeed;
				}
                else
                {
                    BreakingCurrentSpeed = currentspeed_mps;
                    this.BreakingTicks = 0;
                }

                //Check for pause
                if (currentspeed_mps > 0 && (this.ValueStack.Count()==0 ||(ValueStack.Last().speed) <= 0))
                {
                    TotalTimePaused += (DateTime.Now - lastPaused).TotalMilliseconds;
                    isPause = false;
                }
                if (currentspeed_mps <= 0 && isPause==false)
				{
                    lastPaused = DateTime.Now;
                    isPause = true;
                }


                //WATT TO XP
                double addXP = myPlayer.calcSpeedForWatt(1, newpoint.power) * (DateTime.Now - lastTick).TotalMilliseconds / 50000;
                //WATT TO Distance
                double distancediff = currentspeed_mps * (DateTime.Now - lastTick).TotalMilliseconds / 1000;
                lastTick = DateTime.Now;
                if ((distancediff < 0.01) ||(lastTick == DateTime.MinValue))
				{
                    //prevent jittering bug
                    distancediff = 0;
                    addXP = 0;
                }
                Player_XP += addXP;
                Distance += distancediff;


                // Running time is elapsed time minus finished pauses, and minus the pause still in
                // progress when stopped. Example: 60000 elapsed, 10000 paused, stopped for 5000
                // gives 45000 ms.
                double totalRunningTime = GetTotalTimeElapsed()-TotalTimePaused;
                if (currentspeed_mps <= 0)
                    totalRunningTime -= (DateTime.Now - lastPaused).TotalMilliseconds;
                this.TotalTimeRunning = (int)totalRunningTime;

                totalRunningTime /= 1000;
                string jsarg = "VWC_setHeartRate(" + newpoint.heartrate.ToString(iformatprovider) + ");VWC_setWatt(" + newpoint.power.ToString(iformatprovider) + ");VWC_setTimeRunning(" + totalRunningTime.ToString(iformatprovider) +
                               ");VWC_setTimeElapsed(" + GetTotalTimeElapsed().ToString(iformatprovider) + ");VWC_setSpeed(" + ((currentspeed_mps)*3.6).ToString(iformatprovider) +
                               ");VWC_setCadence(" + newpoint.cadence.ToString(iformatprovider) + ");";
                // Distance, altitude, elevation gain and slope are sent only while moving.
                // AddMeter is sent on every tick, with 0 when stopped.
                if (currentspeed_mps > 0) //Else there are some errors -> Client stops updating distance values
                    jsarg += "VWC_setDistance(" + Distance.ToString(iformatprovider) + ");VWC_setAltitude(" + currentElevation.ToString(iformatprovider) +
                             ");VWC_setElevationGain(" + ElevationGain.ToString(iformatprovider) + ");VWC_setSlope(" + currentSlope.ToString(iformatprovider) + ");";
                jsarg += "RouteList.get(1).AddMeter(" + distancediff.ToString(iformatprovider) + ");";


                int interval = 120;
                // Moves XP to the player when the rounded running time is a whole multiple of 120
                // s and at least 119 s have passed since the last move. Example: 240.3 s rounds to
                // 240 and qualifies; the 119 s check stops a second move while the time still
                // rounds to 240.
                if (totalRunningTime > 0 && Math.Round(totalRunningTime) % interval == 0 && (DateTime.Now-Player_lastXPupdate).TotalSeconds>=(interval-1))
                {
                    //Add to player
                    jsarg += "VWCAjax_PlayerXPAdd(" + Player_XP.ToString(iformatprovider) + ");";
                    Player_XPTotal += Player_XP;
                    Player_XP = 0; //reset
                    Player_lastXPupdate = DateTime.Now;
                }

                // One script call both pushes the values and asks for the position. The rest of
                // the tick runs in its continuation.
                var currentTask = b.EvaluateScriptAsync(jsarg + "VWC_getPosition();");
				currentTask.ContinueWith(t =>
				{
                    //Get Position and other data
                    RoutePosition position = new RoutePosition();
                    position.Lat = 0.00;
                    position.Lng = 0.00;

                    // A failed or empty result stores the point at 0,0 with no elevation, and
                    // keeps the previous slope and elevation for the next tick's speed
                    // calculation.
                    if (t.Result.Success)
                    {
                        if (t.Result.Result != null)
                        {
                            object[] value = ((List<object>)t.Result.Result).ToArray();
                            // The page returns [lat, lng, elevation, slope], parsed with the same
                            // format provider used to write numbers to it.
                            position.Lat = double.Parse(value[0].ToString(), iformatprovider);
                            position.Lng = double.Parse(value[1].ToString(), iformatprovider);
                            position.Elevation = double.Parse(value[2].ToString(), iformatprovider);
                            position.Slope = double.Parse(value[3].ToString(), iformatprovider);
                            //Set SlopeVariable for next ticks
                            currentSlope = position.Slope;
                            currentElevation = position.Elevation;
                        }
                    }


                    //Calc Increase/Decrease
                    if (ValueStack.Count() > 1)
                    {
                        double elevdiff = position.Elevation - ValueStack.Last().elevation;
                        if (elevdiff > 0)
                        {
                            ElevationGain += elevdiff;
                        }
                    }
                    //Save
                    newpoint.meters = this.Distance;
                    newpoint.elevation = this.currentElevation;
                    newpoint.position = position;
                    newpoint.speed = currentspeed_mps;
                    // A point is added only here, after the page answers, so the pause check on
                    // the next tick sees this tick's speed.
                    ValueStack.Add(newpoint);
                    double diff = Math.Round((DateTime.Now - ts).TotalMilliseconds);
                    if(diff>=50)
                        VirtualWorldCycle.getSingleton().DebugOutput("Route-Tick took: " + diff + " ms \n");
                }).ContinueWith(t => TickRunning = false);
            }
        }
    }
}
