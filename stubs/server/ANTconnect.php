<!-- Stand-in for the cycling game's web site: the page showing the ANT+ sensors VWC finds. -->
<!DOCTYPE html>
<html>
<head>
<title>ANT connect</title>
<script>
function show(id, value) { document.getElementById(id).textContent = value; }
function VWC_ANT_SetHRInfo(hr, status) { show('hr', hr); show('hrstatus', status); }
function VWC_ANT_SetBPInfo(power, status) { show('power', power); show('bpstatus', status); }
function VWC_ANT_SetFQInfo(status) { show('fqstatus', status); }
</script>
</head>
<body>
<h1>ANT connect</h1>
<p>Heart rate <span id="hr">-</span> bpm, status <span id="hrstatus">-</span></p>
<p>Power <span id="power">-</span> W, status <span id="bpstatus">-</span></p>
<p>Trainer status <span id="fqstatus">-</span></p>
<p><button id="dashboard" onclick="external.goMainScreen()">Go to the dashboard</button></p>
</body>
</html>
