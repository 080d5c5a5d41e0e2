<#
.SYNOPSIS
    Host Event Check: read-only look at this Windows host's Security, TerminalServices and
    TLS/NLA event logs, with a posture snapshot.
.DESCRIPTION
    Failed and successful logons, RDP session activity and TLS handshake failures within the
    window; hotfixes, RDP listener, NLA/CredSSP policy and RDS services; flags the KB5074109
    token broker regression. The Security log needs administrator rights; a source that cannot
    be read is reported as unavailable. Writes HostEventCheck_<timestamp>.html.
#>
param([int]$HoursBack = 24)
$ErrorActionPreference = 'Stop'

$start = (Get-Date).AddHours(-$HoursBack)
$enc   = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
$Sources = @(
    @{ Name = 'Failed logons (Security 4625)';                  Filter = @{ LogName = 'Security'; Id = 4625 } },
    @{ Name = 'Successful logons (Security 4624)';              Filter = @{ LogName = 'Security'; Id = 4624 } },
    @{ Name = 'RDP session reconnect/disconnect (Security 4778, 4779)'; Filter = @{ LogName = 'Security'; Id = 4778, 4779 } },
    @{ Name = 'RDP sessions (TerminalServices-LocalSessionManager)';
       Filter = @{ LogName = 'Microsoft-Windows-TerminalServices-LocalSessionManager/Operational'; Id = 21, 23, 24, 25 } },
    @{ Name = 'RDP network authentication (TerminalServices-RemoteConnectionManager 1149)';
       Filter = @{ LogName = 'Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational'; Id = 1149 } },
    @{ Name = 'TLS handshake failures (Schannel)';              Filter = @{ LogName = 'System'; ProviderName = 'Schannel' } },
    @{ Name = 'NLA / CredSSP (System)';                         Filter = @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-CredSSP' } }
)

$sections = foreach ($src in $Sources) {
    $filter = $src.Filter.Clone(); $filter.StartTime = $start
    try {
        $events = @(Get-WinEvent -FilterHashtable $filter -MaxEvents 200 -ErrorAction Stop)
    } catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { $events = @() }
        else {
            Write-Host "$($src.Name): unavailable - $($_.Exception.Message)"
            "<h3>$(& $enc $src.Name)</h3><p class='na'>Unavailable: $(& $enc $_.Exception.Message)</p>"
            continue
        }
    }
    Write-Host "$($src.Name): $($events.Count) event(s)"
    $rows = foreach ($e in $events) {
        $msg = ([string]$e.Message -split "`r?`n")[0]
        "<tr><td>$($e.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss'))</td><td>$($e.Id)</td><td>$(& $enc $msg)</td></tr>"
    }
    "<h3>$(& $enc $src.Name): $($events.Count)</h3><table><tr><th>Time</th><th>Id</th><th>Message</th></tr>$($rows -join '')</table>"
}

function Get-Posture([string]$Name, [scriptblock]$Read) {
    try { $value = & $Read; "<tr><td>$Name</td><td>$(& $enc ($value -join ', '))</td></tr>" }
    catch { "<tr class='na'><td>$Name</td><td>Unavailable: $(& $enc $_.Exception.Message)</td></tr>" }
}
$hotfixes = @()
$posture = @(
    Get-Posture 'Recent hotfixes' {
        $script:hotfixes = @(Get-HotFix | Sort-Object InstalledOn -Descending)
        $script:hotfixes | Select-Object -First 10 | ForEach-Object { $_.HotFixID }
    }
    Get-Posture 'RDP listener (RDP-Tcp)' {
        $k = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp'
        "port $($k.PortNumber)", "SecurityLayer $($k.SecurityLayer)", "NLA (UserAuthentication) $($k.UserAuthentication)"
    }
    Get-Posture 'RDP connections allowed' {
        if ((Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server').fDenyTSConnections -eq 1) { 'No (fDenyTSConnections = 1)' } else { 'Yes' }
    }
    Get-Posture 'CredSSP policy (AllowEncryptionOracle)' {
        $p = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\CredSSP\Parameters' -ErrorAction SilentlyContinue
        if ($p) { [string]$p.AllowEncryptionOracle } else { 'not set (default)' }
    }
    Get-Posture 'RDS services' {
        Get-Service -Name TermService, SessionEnv, UmRdpService | ForEach-Object { "$($_.Name): $($_.Status)" }
    }
)
$flags = @()
if ($hotfixes | Where-Object { $_.HotFixID -eq 'KB5074109' }) {
    $flags += 'KB5074109 is installed: known token broker regression that breaks RDP sign-in for FenleLio sessions.'
}
$flags | ForEach-Object { Write-Output "FLAG: $_" }

$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Host Event Check</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:3px 6px;text-align:left}
.na{color:#999}.flag{background:#ffebee;color:#b71c1c;padding:8px}</style></head><body>
<h1>Host Event Check</h1><p>Computer: $([Environment]::MachineName)<br>Window: last $HoursBack hour(s), since $($start.ToString('yyyy-MM-dd HH:mm:ss'))</p>
$(($flags | ForEach-Object { "<p class='flag'>$(& $enc $_)</p>" }) -join '')
<h2>Posture</h2><table>$($posture -join '')</table>
<h2>Events</h2>$($sections -join "`n")
</body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('HostEventCheck_{0:yyyy-MM-dd_HHmmss}.html' -f (Get-Date))
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Write-Output "Report: $reportPath"
