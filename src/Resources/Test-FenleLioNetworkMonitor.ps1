<#
.SYNOPSIS
    Network Monitor: watches this machine's connections to the FenleLio endpoints and logs
    disconnects in real time until the toolkit's stop flag appears.
.DESCRIPTION
    Every few seconds tries a TCP connection to each endpoint; a change from reachable to
    unreachable is logged as a disconnect, the way back as a reconnect with its duration.
    Stops when %TEMP%\ZalbeTec\netmon.stop appears (or Q is pressed), writes
    NetworkMonitor_<timestamp>.html and puts its path into %TEMP%\ZalbeTec\netmon-report-path.txt.
.PARAMETER TraceRouteScript
    Path of Test-FenleLioTraceRoute.ps1: pressing T in this console traces the endpoints.
#>
param([string]$TraceRouteScript)
$ErrorActionPreference = 'Stop'

$Endpoints       = @(@{ Host = 'broker.fenlelio.example'; Port = 443 }, @{ Host = 'relay.fenlelio.example'; Port = 443 })
$IntervalSeconds = 5
$tempDir         = Join-Path ([System.IO.Path]::GetTempPath()) 'ZalbeTec'
$stopFlag        = Join-Path $tempDir 'netmon.stop'
$reportPathFile  = Join-Path $tempDir 'netmon-report-path.txt'

New-Item -ItemType Directory -Force -Path $tempDir | Out-Null
Remove-Item -LiteralPath $stopFlag -ErrorAction SilentlyContinue
$started = Get-Date
$events  = New-Object System.Collections.Generic.List[object]
$state   = @{}; $downSince = @{}; $upChecks = @{}; $checks = 0

function Add-Event([string]$Endpoint, [string]$Kind, [string]$Detail) {
    $events.Add([pscustomobject]@{ Time = Get-Date; Endpoint = $Endpoint; Event = $Kind; Detail = $Detail })
    Write-Host ('{0:HH:mm:ss}  {1,-10} {2}  {3}' -f (Get-Date), $Kind, $Endpoint, $Detail)
}

Write-Host "FenleLio Network Monitor - checking every $IntervalSeconds s. Stop it from the toolkit, or press Q."
if ($TraceRouteScript) { Write-Host 'Press T to run a trace route to the monitored endpoints.' }

while (-not (Test-Path -LiteralPath $stopFlag)) {
    $checks++
    foreach ($ep in $Endpoints) {
        $key = "$($ep.Host):$($ep.Port)"; $ok = $false; $detail = ''
        $tcp = New-Object System.Net.Sockets.TcpClient
        try { $ok = $tcp.ConnectAsync($ep.Host, $ep.Port).Wait(3000); if (-not $ok) { $detail = 'timed out' } }
        catch { $detail = $_.Exception.GetBaseException().Message }
        finally { $tcp.Close() }

        if ($ok) { $upChecks[$key] = 1 + [int]$upChecks[$key] }
        if (-not $state.ContainsKey($key)) {
            if (-not $ok) { $downSince[$key] = Get-Date; Add-Event $key 'UNREACHABLE' $detail }
        } elseif ($state[$key] -and -not $ok) {
            $downSince[$key] = Get-Date; Add-Event $key 'DISCONNECT' $detail
        } elseif (-not $state[$key] -and $ok) {
            Add-Event $key 'RECONNECT' ('after {0:0} s' -f ((Get-Date) - $downSince[$key]).TotalSeconds)
        }
        $state[$key] = $ok
    }

    $deadline = (Get-Date).AddSeconds($IntervalSeconds)
    while ((Get-Date) -lt $deadline -and -not (Test-Path -LiteralPath $stopFlag)) {
        try {
            if ([Console]::KeyAvailable) {
                $key = [Console]::ReadKey($true).Key
                if ($key -eq 'Q') { New-Item -ItemType File -Force -Path $stopFlag | Out-Null }
                elseif ($key -eq 'T' -and $TraceRouteScript) {
                    $targets = foreach ($ep in $Endpoints) {
                        try { @{ hostname = $ep.Host; ip = ([System.Net.Dns]::GetHostAddresses($ep.Host) | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1).IPAddressToString } }
                        catch { Write-Host "$($ep.Host): $($_.Exception.GetBaseException().Message)" }
                    }
                    $targetsFile = Join-Path $tempDir 'netmon-trace-targets.json'
                    ConvertTo-Json -InputObject @($targets | Where-Object { $_.ip }) | Set-Content -Path $targetsFile
                    & $TraceRouteScript -TargetsFile $targetsFile
                }
            }
        } catch { }   # no interactive console
        Start-Sleep -Milliseconds 250
    }
}
Remove-Item -LiteralPath $stopFlag -ErrorAction SilentlyContinue
$ended = Get-Date
Write-Host 'Stopped.'

$enc  = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
$rows = foreach ($e in $events) {
    "<tr class='$($e.Event.ToLower())'><td>$($e.Time.ToString('yyyy-MM-dd HH:mm:ss'))</td><td>$(& $enc $e.Endpoint)</td><td>$($e.Event)</td><td>$(& $enc $e.Detail)</td></tr>"
}
$availability = foreach ($ep in $Endpoints) {
    $key = "$($ep.Host):$($ep.Port)"
    "<tr><td>$key</td><td>$('{0:0.0}' -f (100.0 * [int]$upChecks[$key] / [math]::Max(1, $checks)))%</td><td>$(@($events | Where-Object { $_.Endpoint -eq $key -and $_.Event -eq 'DISCONNECT' }).Count)</td></tr>"
}
$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Network Monitor</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse;margin-bottom:12px}td,th{border:1px solid #ccc;padding:3px 8px;text-align:left}
tr.disconnect td,tr.unreachable td{background:#ffebee}tr.reconnect td{background:#e8f5e9}</style></head><body>
<h1>Network Monitor</h1><p>Computer: $([Environment]::MachineName)<br>From $($started.ToString('yyyy-MM-dd HH:mm:ss')) to $($ended.ToString('yyyy-MM-dd HH:mm:ss')), $checks check(s) every $IntervalSeconds s</p>
<h2>Availability</h2><table><tr><th>Endpoint</th><th>Reachable</th><th>Disconnects</th></tr>$($availability -join '')</table>
<h2>Events: $($events.Count)</h2>$(if ($rows) { "<table><tr><th>Time</th><th>Endpoint</th><th>Event</th><th>Detail</th></tr>$($rows -join '')</table>" } else { '<p>No disconnects.</p>' })
</body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('NetworkMonitor_{0:yyyy-MM-dd_HHmmss}.html' -f $ended)
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Set-Content -Path $reportPathFile -Value $reportPath
Write-Output "Report: $reportPath"
