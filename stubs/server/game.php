<!-- Stand-in for the cycling game's web site: the ride page. VWC writes the ride's values into it,
     adds the metres ridden and reads the position back from a short track held here. -->
<!DOCTYPE html>
<html>
<head>
<title>Ride</title>
<script>
// The track: [lat, lng, elevation in m], one point every TrackStep metres.
var Track = [[47.0000, 8.0000, 400], [47.0009, 8.0000, 402], [47.0018, 8.0000, 405], [47.0027, 8.0000, 405], [47.0036, 8.0000, 403]];
var TrackStep = 100;
var SiteIsRunning = false;
var PlayerXP = 0;
var RideResult = null;
var Route = { meters: 0, AddMeter: function (m) { this.meters += m; show('meters', this.meters); } };
var RouteList = { get: function (id) { return Route; } };

function show(id, value) { document.getElementById(id).textContent = value; }
function VWC_setHeartRate(v) { show('heartrate', v); }
function VWC_setWatt(v) { show('watt', v); }
function VWC_setTargetWatt(v) { show('targetwatt', v); }
function VWC_setTimeRunning(v) { show('timerunning', v); }
function VWC_setTimeElapsed(v) { show('timeelapsed', v); }
function VWC_setSpeed(v) { show('speed', v); }
function VWC_setCadence(v) { show('cadence', v); }
function VWC_setDistance(v) { show('distance', v); }
function VWC_setAltitude(v) { show('altitude', v); }
function VWC_setElevationGain(v) { show('elevationgain', v); }
function VWC_setSlope(v) { show('slope', v); }
function VWCAjax_PlayerXPAdd(xp) { PlayerXP += xp; show('xp', PlayerXP); }
function VWC_UpdateFinished() { show('update', 'finished'); }

// [lat, lng, elevation, slope in %] at the metres added so far (the track's end once past it).
function VWC_getPosition() {
    var d = Math.min(Route.meters, TrackStep * (Track.length - 1));
    var i = Math.min(Math.floor(d / TrackStep), Track.length - 2);
    var f = d / TrackStep - i, a = Track[i], b = Track[i + 1];
    return [a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f, a[2] + (b[2] - a[2]) * f, (b[2] - a[2]) / TrackStep * 100];
}

// Inline onclick attributes call named functions: a closure made inside one loses the page's globals.
function askTime() {
    external.getTimeElapsed().then(function (ms) { show('elapsed', ms); });
}

function endRide() {
    external.endRide(true, document.getElementById('title').value).then(function (json) { RideResult = json; show('result', json); });
}
</script>
</head>
<body>
<h1>Ride</h1>
<p>Rider <span id="rider">-</span></p>
<p>Heart rate <span id="heartrate">-</span> bpm, cadence <span id="cadence">-</span> rpm</p>
<p>Power <span id="watt">-</span> W, target <span id="targetwatt">-</span> W</p>
<p>Speed <span id="speed">-</span> km/h, distance <span id="distance">-</span> m, metres added <span id="meters">0</span></p>
<p>Altitude <span id="altitude">-</span> m, gain <span id="elevationgain">-</span> m, slope <span id="slope">-</span> %</p>
<p>Time running <span id="timerunning">-</span> s, elapsed <span id="timeelapsed">-</span> ms, asked <span id="elapsed">-</span> ms</p>
<p>XP <span id="xp">0</span>, update <span id="update">-</span></p>
<p><button id="start" onclick="SiteIsRunning = true">Start</button>
<button id="harder" onclick="external.changeWatt(10)">+10 W</button>
<button id="easier" onclick="external.changeWatt(-10)">-10 W</button>
<button id="time" onclick="askTime()">Time</button></p>
<p>Title <input id="title" type="text" value="Morning ride"> <button id="end" onclick="endRide()">End ride</button>
<button id="dashboard" onclick="external.goMainScreen()">Dashboard</button></p>
<p>Result <span id="result">-</span></p>
<script>
external.setRouteParams(75, 180, '', 0);
external.getSetting('Username').then(function (name) { show('rider', name); });
</script>
</body>
</html>
