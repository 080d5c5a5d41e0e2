<#
.SYNOPSIS
    Broker Reachability / Connector Reachability: DNS, TCP and HTTPS from this machine to the
    FenleLio broker endpoints, or to the connector relay endpoints.
.DESCRIPTION
    Ships twice, as Test-FenleLioBrokerReachability.ps1 and Test-FenleLioConnectorReachability.ps1;
    the name it runs under picks the endpoints. Writes <Broker|Connector>Reachability_<timestamp>.html
    into Desktop\FenleLio Reports\reports and prints one "TRACE_TARGET ip=<ip> host=<host>" line
    per endpoint that resolves but does not answer, which the toolkit turns into an automatic Trace Route.
#>
$ErrorActionPreference = 'Stop'

if ((Split-Path -Leaf $PSCommandPath) -like '*Connector*') {
    $ReportType = 'ConnectorReachability'
    $Title      = 'Connector Reachability'
    $Endpoints  = @(@{ Host = 'relay.fenlelio.example'; Port = 443 }, @{ Host = 'connect.fenlelio.example'; Port = 8443 })
} else {
    $ReportType = 'BrokerReachability'
    $Title      = 'Broker Reachability'
    $Endpoints  = @(@{ Host = 'broker.fenlelio.example'; Port = 443 }, @{ Host = 'gateway.fenlelio.example'; Port = 8443 })
}

function Test-Endpoint([string]$HostName, [int]$Port) {
    $r = [ordered]@{ Host = $HostName; Port = $Port; IP = ''; DNS = 'FAIL'; TCP = 'not tried'; HTTPS = 'not tried'; Detail = '' }
    try {
        $r.IP = [System.Net.Dns]::GetHostAddresses($HostName) |
            Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1 | ForEach-Object { $_.IPAddressToString }
        if ($r.IP) { $r.DNS = 'OK' } else { $r.Detail = 'No IPv4 address' }
    } catch { $r.Detail = $_.Exception.GetBaseException().Message }
    if ($r.DNS -ne 'OK') { return [pscustomobject]$r }

    $tcp = New-Object System.Net.Sockets.TcpClient
    try {
        if ($tcp.ConnectAsync($r.IP, $Port).Wait(5000)) { $r.TCP = 'OK' } else { $r.TCP = 'FAIL'; $r.Detail = 'TCP connect timed out' }
    } catch { $r.TCP = 'FAIL'; $r.Detail = $_.Exception.GetBaseException().Message }
    finally { $tcp.Close() }
    if ($r.TCP -ne 'OK') { return [pscustomobject]$r }

    try {
        $req = [System.Net.WebRequest]::Create("https://${HostName}:$Port/")
        $req.Timeout = 8000
        $resp = $req.GetResponse()
        $r.HTTPS = "OK (HTTP $([int]$resp.StatusCode))"
        $resp.Close()
    } catch {
        $we = $_.Exception
        while ($we -and -not ($we -is [System.Net.WebException])) { $we = $we.InnerException }
        if ($we -and $we.Response) { $r.HTTPS = "OK (HTTP $([int]$we.Response.StatusCode))" }
        else { $r.HTTPS = 'FAIL'; $r.Detail = $_.Exception.GetBaseException().Message }
    }
    [pscustomobject]$r
}

$results = foreach ($ep in $Endpoints) { Test-Endpoint $ep.Host $ep.Port }

foreach ($r in $results) {
    Write-Output ('{0}:{1}  DNS {2}  TCP {3}  HTTPS {4}  {5}' -f $r.Host, $r.Port, $r.DNS, $r.TCP, $r.HTTPS, $r.Detail)
    if ($r.DNS -eq 'OK' -and $r.TCP -ne 'OK') { Write-Output "TRACE_TARGET ip=$($r.IP) host=$($r.Host)" }
}

$enc  = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
$rows = foreach ($r in $results) {
    $cls = if ($r.TCP -eq 'OK') { 'ok' } else { 'fail' }
    "<tr class='$cls'><td>$(& $enc $r.Host)</td><td>$($r.Port)</td><td>$(& $enc $r.IP)</td><td>$($r.DNS)</td><td>$($r.TCP)</td><td>$(& $enc $r.HTTPS)</td><td>$(& $enc $r.Detail)</td></tr>"
}
$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>$Title</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:4px 8px}
tr.ok td{background:#e8f5e9}tr.fail td{background:#ffebee}</style></head><body>
<h1>$Title</h1><p>Computer: $([Environment]::MachineName)<br>Run: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')<br>
Reachable: $(@($results | Where-Object { $_.TCP -eq 'OK' }).Count) of $(@($results).Count)</p>
<table><tr><th>Host</th><th>Port</th><th>IP</th><th>DNS</th><th>TCP</th><th>HTTPS</th><th>Detail</th></tr>
$($rows -join "`n")
</table></body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('{0}_{1:yyyy-MM-dd_HHmmss}.html' -f $ReportType, (Get-Date))
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Write-Output "Report: $reportPath"
