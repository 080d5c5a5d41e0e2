<#
.SYNOPSIS
    Trace Route: the ICMP path to the FenleLio broker, the latest relay IP in the Connector
    logs and the default gateway, or to the targets in -TargetsFile.
.DESCRIPTION
    Each hop is probed three times (min/avg/max round-trip time) and its address reverse
    resolved; '* * *' marks a hop that did not answer. Writes TraceRoute_<timestamp>.html
    into Desktop\FenleLio Reports\reports.
.PARAMETER TargetsFile
    JSON array of { "hostname": ..., "ip": ... }, as written by the toolkit when a
    reachability check fails.
#>
param([string]$TargetsFile)
$ErrorActionPreference = 'Stop'

$BrokerHost = 'broker.fenlelio.example'
$MaxHops    = 30
$TimeoutMs  = 2000

$targets = @()
if ($TargetsFile) {
    $targets = @(Get-Content -Raw -Path $TargetsFile | ConvertFrom-Json | ForEach-Object { [pscustomobject]@{ Name = $_.hostname; IP = $_.ip } })
} else {
    try {
        $ip = [System.Net.Dns]::GetHostAddresses($BrokerHost) | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1
        if ($ip) { $targets += [pscustomobject]@{ Name = $BrokerHost; IP = $ip.IPAddressToString } }
    } catch { Write-Host "Broker ${BrokerHost}: $($_.Exception.GetBaseException().Message)" }

    # Latest "relay <ip>" in the newest Connector log.
    $logDirs = @((Join-Path ([Environment]::GetFolderPath('ApplicationData')) 'FenleLio Connector'),
                 (Join-Path (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'FenleLio') 'Logs'))
    $newest = Get-ChildItem -Path $logDirs -Filter 'win_*_logs_*.txt' -ErrorAction SilentlyContinue |
        Sort-Object LastWriteTime -Descending | Select-Object -First 1
    if ($newest) {
        $relay = Select-String -Path $newest.FullName -Pattern 'relay\D{0,20}?(\d{1,3}(?:\.\d{1,3}){3})' | Select-Object -Last 1
        if ($relay) { $targets += [pscustomobject]@{ Name = 'Connector relay'; IP = $relay.Matches[0].Groups[1].Value } }
    }
    if (-not $relay) { Write-Host 'Connector relay: no relay IP in the Connector logs' }

    try {
        $gw = Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction Stop | Sort-Object RouteMetric | Select-Object -First 1
        if ($gw) { $targets += [pscustomobject]@{ Name = 'Default gateway'; IP = $gw.NextHop } }
    } catch { Write-Host "Default gateway: not found ($($_.Exception.Message))" }
}

function Trace-Target([string]$IP) {
    $ping = New-Object System.Net.NetworkInformation.Ping
    $buffer = New-Object byte[] 32
    for ($ttl = 1; $ttl -le $MaxHops; $ttl++) {
        $options = New-Object System.Net.NetworkInformation.PingOptions($ttl, $true)
        $times = @(); $address = $null; $reached = $false
        for ($probe = 0; $probe -lt 3; $probe++) {
            $sw = [System.Diagnostics.Stopwatch]::StartNew()
            try { $reply = $ping.Send($IP, $TimeoutMs, $buffer, $options) } catch { $reply = $null }
            $sw.Stop()
            if ($reply -and ($reply.Status -eq 'Success' -or $reply.Status -eq 'TtlExpired')) {
                $address = $reply.Address.ToString()
                $times += $sw.Elapsed.TotalMilliseconds
                if ($reply.Status -eq 'Success') { $reached = $true }
            }
        }
        $hop = [ordered]@{ Hop = $ttl; Address = '*'; Name = ''; Min = '*'; Avg = '*'; Max = '*' }
        if ($address) {
            $stats = $times | Measure-Object -Minimum -Maximum -Average
            $hop.Address = $address
            $hop.Min = '{0:0}' -f $stats.Minimum; $hop.Avg = '{0:0}' -f $stats.Average; $hop.Max = '{0:0}' -f $stats.Maximum
            try { $hop.Name = [System.Net.Dns]::GetHostEntry($address).HostName } catch { }
        }
        Write-Host ('{0,3}  {1,6} {2,6} {3,6} ms  {4} {5}' -f $hop.Hop, $hop.Min, $hop.Avg, $hop.Max, $hop.Address, $hop.Name)
        [pscustomobject]$hop
        if ($reached) { break }
    }
}

$enc = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
$sections = foreach ($t in $targets) {
    Write-Host "Tracing $($t.Name) [$($t.IP)]"
    $rows = foreach ($h in (Trace-Target $t.IP)) {
        $cls = if ($h.Address -eq '*') { " class='silent'" } else { '' }
        $rtt = if ($h.Address -eq '*') { '<td colspan="3">* * *</td>' } else { "<td>$($h.Min)</td><td>$($h.Avg)</td><td>$($h.Max)</td>" }
        "<tr$cls><td>$($h.Hop)</td><td>$(& $enc $h.Address)</td><td>$(& $enc $h.Name)</td>$rtt</tr>"
    }
    "<h2>$(& $enc $t.Name) ($(& $enc $t.IP))</h2><table><tr><th>Hop</th><th>Address</th><th>Reverse DNS</th><th>Min ms</th><th>Avg ms</th><th>Max ms</th></tr>$($rows -join '')</table>"
}
if (-not $targets) { $sections = '<p>No trace targets could be determined.</p>' }

$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Trace Route</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:4px 8px}
tr.silent td{color:#999}</style></head><body>
<h1>Trace Route</h1><p>Computer: $([Environment]::MachineName)<br>Run: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')<br>
Hops shown as '* * *' did not answer TTL-expired probes, which is common at firewalled boundaries.</p>
$($sections -join "`n")
</body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('TraceRoute_{0:yyyy-MM-dd_HHmmss}.html' -f (Get-Date))
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Write-Output "Report: $reportPath"
