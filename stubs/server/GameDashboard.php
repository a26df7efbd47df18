<!-- Stand-in for the cycling game's web site: the dashboard. -->
<!DOCTYPE html>
<html>
<head>
<title>Dashboard</title>
</head>
<body>
<h1>Dashboard</h1>
<p><a id="ride" href="game.php">Ride</a></p>
<p><button id="quit" onclick="external.quitApplication(true)">Quit</button></p>
</body>
</html>
