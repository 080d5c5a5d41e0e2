<#
.SYNOPSIS
    Cross-Reference Logs: correlates FenleLio Sentry, Secure Connect and Connector logs over a time window.
.DESCRIPTION
    Reads the given logs ("yyyy-MM-dd HH:mm:ss[.fff] [LEVEL] message" lines) inside the last
    -HoursBack hours and writes LogCrossReference_<timestamp>.html with three tabs:
      Cross-Reference - session pairings (one session id seen on a host and a client log),
                        failure cascades (errors on two or more components within 60 s of each other),
                        reconnect storms (3+ reconnects/disconnects on one component within 5 minutes)
                        and the categories: authentication failures, client internet outages,
                        network instability.
      Host Errors     - errors and warnings of Sentry and Secure Connect.
      Client Errors   - errors and warnings of the Connector.
.PARAMETER LogPaths
    The log files, separated by ';'.
#>
param([int]$HoursBack = 6, [string]$LogPaths)
$ErrorActionPreference = 'Stop'

$LinePattern    = '^(\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2})(?:[.,]\d+)?\s+\[?([A-Za-z]+)\]?:?\s+(.*)$'
$SessionPattern = '(?i)\bsession[\s:=#]+([0-9a-f][0-9a-f-]{3,})\b'
$CascadeSeconds = 60
$StormCount     = 3
$StormMinutes   = 5
$Categories = [ordered]@{
    'Authentication failures'  = @{ Side = 'any';    Pattern = '(?i)auth\w*\s+fail|login failed|logon failure|invalid credentials|access denied|token (expired|invalid)|\b401\b' }
    'Client internet outages'  = @{ Side = 'Client'; Pattern = '(?i)no internet|network (is )?unreachable|no route to host|name resolution|dns\b.*fail|offline' }
    'Network instability'      = @{ Side = 'any';    Pattern = '(?i)timed? ?out|connection (reset|lost|dropped)|packet loss|high latency|latency high|jitter' }
}

if (-not $LogPaths) { throw 'No log files given (-LogPaths "a;b").' }
$cutoff = (Get-Date).AddHours(-$HoursBack)

function Get-Component([string]$Path) {
    $name = Split-Path -Leaf $Path
    if ($Path -match '(?i)secure connect') { return 'Secure Connect' }
    if ($Path -match '(?i)sentry' -or $name -eq 'Agent.log') { return 'Sentry' }
    return 'Connector'
}

$entries = New-Object System.Collections.Generic.List[object]
foreach ($path in ($LogPaths -split ';' | Where-Object { $_.Trim() })) {
    $component = Get-Component $path
    $side = if ($component -eq 'Connector') { 'Client' } else { 'Host' }
    foreach ($line in (Get-Content -LiteralPath $path.Trim())) {
        if ($line -notmatch $LinePattern) { continue }
        $time = [datetime]::ParseExact($Matches[1].Replace('T', ' '), 'yyyy-MM-dd HH:mm:ss', [Globalization.CultureInfo]::InvariantCulture)
        if ($time -lt $cutoff) { continue }
        $level = $Matches[2].ToUpper(); $message = $Matches[3]
        $level = if ($level -match '^(ERROR|FATAL|CRITICAL)$') { 'ERROR' } elseif ($level -match '^WARN') { 'WARN' } else { $level }
        $entries.Add([pscustomobject]@{ Time = $time; Level = $level; Message = $message; Component = $component; Side = $side; File = (Split-Path -Leaf $path) })
    }
}
$entries = @($entries | Sort-Object Time)
Write-Host "Read $($entries.Count) entries in the last $HoursBack hour(s)."

# Session pairings
$pairings = foreach ($g in ($entries | Where-Object { $_.Message -match $SessionPattern } |
                           ForEach-Object { $_ | Add-Member -NotePropertyName Session -NotePropertyValue ([regex]::Match($_.Message, $SessionPattern).Groups[1].Value.ToLower()) -PassThru } |
                           Group-Object Session)) {
    $host_   = @($g.Group | Where-Object Side -eq 'Host')
    $client  = @($g.Group | Where-Object Side -eq 'Client')
    if ($host_.Count -and $client.Count) {
        [pscustomobject]@{ Session = $g.Name; Host = ($host_.Component | Select-Object -Unique) -join ', ';
                           First = $g.Group[0].Time; Last = $g.Group[-1].Time;
                           Errors = @($g.Group | Where-Object Level -eq 'ERROR').Count }
    }
}

# Failure cascades: chains of errors, each within $CascadeSeconds of the previous, on 2+ components
$cascades = @(); $chain = @()
foreach ($e in ($entries | Where-Object Level -eq 'ERROR')) {
    if ($chain -and ($e.Time - $chain[-1].Time).TotalSeconds -gt $CascadeSeconds) {
        if (@($chain.Component | Select-Object -Unique).Count -ge 2) { $cascades += ,$chain }
        $chain = @()
    }
    $chain += $e
}
if ($chain -and @($chain.Component | Select-Object -Unique).Count -ge 2) { $cascades += ,$chain }

# Reconnect storms: $StormCount+ reconnects/disconnects on one component within $StormMinutes
$storms = foreach ($g in ($entries | Where-Object { $_.Message -match '(?i)reconnect|disconnect' } | Group-Object Component)) {
    $ev = @($g.Group); $i = 0
    while ($i -lt $ev.Count) {
        $j = $i
        while ($j + 1 -lt $ev.Count -and ($ev[$j + 1].Time - $ev[$i].Time).TotalMinutes -le $StormMinutes) { $j++ }
        if ($j - $i + 1 -ge $StormCount) {
            [pscustomobject]@{ Component = $g.Name; First = $ev[$i].Time; Last = $ev[$j].Time; Count = $j - $i + 1 }
            $i = $j + 1
        } else { $i++ }
    }
}

$enc = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
function Format-Entries($list) {
    $rows = foreach ($e in $list) {
        "<tr class='$($e.Level.ToLower())'><td>$($e.Time.ToString('yyyy-MM-dd HH:mm:ss'))</td><td>$(& $enc $e.Component)</td><td>$($e.Level)</td><td>$(& $enc $e.Message)</td></tr>"
    }
    if (-not $rows) { return '<p>None.</p>' }
    "<table><tr><th>Time</th><th>Component</th><th>Level</th><th>Message</th></tr>$($rows -join '')</table>"
}

$xref = New-Object System.Text.StringBuilder
[void]$xref.Append("<h2>Session pairings: $(@($pairings).Count)</h2>")
if ($pairings) {
    [void]$xref.Append('<table><tr><th>Session</th><th>Host component</th><th>First</th><th>Last</th><th>Errors</th></tr>')
    foreach ($p in $pairings) { [void]$xref.Append("<tr><td>$(& $enc $p.Session)</td><td>$($p.Host)</td><td>$($p.First.ToString('HH:mm:ss'))</td><td>$($p.Last.ToString('HH:mm:ss'))</td><td>$($p.Errors)</td></tr>") }
    [void]$xref.Append('</table>')
}
[void]$xref.Append("<h2>Failure cascades: $($cascades.Count)</h2>")
foreach ($c in $cascades) { [void]$xref.Append((Format-Entries $c)) }
[void]$xref.Append("<h2>Reconnect storms: $(@($storms).Count)</h2>")
foreach ($s in $storms) { [void]$xref.Append("<p class='storm'>$($s.Component): $($s.Count) reconnects/disconnects between $($s.First.ToString('HH:mm:ss')) and $($s.Last.ToString('HH:mm:ss'))</p>") }
foreach ($name in $Categories.Keys) {
    $cat = $Categories[$name]
    $hits = @($entries | Where-Object { ($cat.Side -eq 'any' -or $_.Side -eq $cat.Side) -and $_.Message -match $cat.Pattern })
    Write-Host "${name}: $($hits.Count)"
    [void]$xref.Append("<h2>${name}: $($hits.Count)</h2>").Append((Format-Entries $hits))
}
Write-Host "Session pairings: $(@($pairings).Count), failure cascades: $($cascades.Count), reconnect storms: $(@($storms).Count)"

$problems = { param($side) @($entries | Where-Object { $_.Side -eq $side -and ($_.Level -eq 'ERROR' -or $_.Level -eq 'WARN') }) }
$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Log Cross-Reference</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse;width:100%;margin-bottom:12px}
td,th{border:1px solid #ccc;padding:3px 6px;text-align:left}tr.error td{background:#ffebee}tr.warn td{background:#fff8e1}
.tabs button{padding:6px 14px}.tab{display:none}.tab.on{display:block}.storm{background:#fff3e0;padding:6px}</style>
<script>function show(id){document.querySelectorAll('.tab').forEach(function(t){t.classList.toggle('on',t.id==id)})}</script></head><body>
<h1>Log Cross-Reference</h1><p>Computer: $([Environment]::MachineName)<br>Window: last $HoursBack hour(s)<br>
Logs: $(& $enc (($LogPaths -split ';') -join ', '))</p>
<div class="tabs"><button onclick="show('xref')">Cross-Reference</button><button onclick="show('host')">Host Errors</button><button onclick="show('client')">Client Errors</button></div>
<div class="tab on" id="xref">$($xref.ToString())</div>
<div class="tab" id="host"><h2>Host Errors</h2>$(Format-Entries (& $problems 'Host'))</div>
<div class="tab" id="client"><h2>Client Errors</h2>$(Format-Entries (& $problems 'Client'))</div>
</body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('LogCrossReference_{0:yyyy-MM-dd_HHmmss}.html' -f (Get-Date))
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Write-Output "Report: $reportPath"
