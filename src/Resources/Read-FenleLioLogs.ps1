<#
.SYNOPSIS
    Read Logs: formats the FenleLio Sentry, Secure Connect and Connector logs into one HTML report.
.DESCRIPTION
    Reads the latest entries of each log found in its usual place, marks errors and warnings, and
    writes ReadLogs_<timestamp>.html into Desktop\FenleLio Reports\reports.
    Log lines: "yyyy-MM-dd HH:mm:ss[.fff] [LEVEL] message".
.PARAMETER OpenAfter
    Open the report when it is written.
#>
param([switch]$OpenAfter)
$ErrorActionPreference = 'Stop'

$TailLines    = 500
$ProgramFiles = if ($env:ProgramFiles) { $env:ProgramFiles } else { 'C:\Program Files' }
$LinePattern  = '^(\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2})(?:[.,]\d+)?\s+\[?([A-Za-z]+)\]?:?\s+(.*)$'

$logs = @()
foreach ($l in @(@{ Component = 'Sentry';         Path = [IO.Path]::Combine($ProgramFiles, 'FenleLio', 'Sentry', 'Agent.log') },
                 @{ Component = 'Secure Connect'; Path = [IO.Path]::Combine($ProgramFiles, 'FenleLio', 'Secure Connect', 'Secure Connect.log') })) {
    if ([IO.File]::Exists($l.Path)) { $logs += [pscustomobject]$l }
}
$connectorDirs = @((Join-Path ([Environment]::GetFolderPath('ApplicationData')) 'FenleLio Connector'),
                   (Join-Path (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'FenleLio') 'Logs'))
Get-ChildItem -Path $connectorDirs -Filter 'win_*_logs_*.txt' -ErrorAction SilentlyContinue |
    Sort-Object LastWriteTime -Descending | Select-Object -First 3 |
    ForEach-Object { $logs += [pscustomobject]@{ Component = 'Connector'; Path = $_.FullName } }

$enc = { param($s) [System.Net.WebUtility]::HtmlEncode([string]$s) }
$sections = foreach ($log in $logs) {
    $errors = 0; $warnings = 0
    $rows = foreach ($line in (Get-Content -LiteralPath $log.Path -Tail $TailLines)) {
        $time = ''; $level = ''; $msg = $line
        if ($line -match $LinePattern) { $time = $Matches[1]; $level = $Matches[2].ToUpper(); $msg = $Matches[3] }
        $cls = ''
        if ($level -match '^(ERROR|FATAL|CRITICAL)$') { $cls = " class='error'"; $errors++ }
        elseif ($level -match '^WARN(ING)?$')         { $cls = " class='warn'";  $warnings++ }
        "<tr$cls><td>$time</td><td>$level</td><td>$(& $enc $msg)</td></tr>"
    }
    Write-Host ('{0}: {1} ({2} errors, {3} warnings)' -f $log.Component, $log.Path, $errors, $warnings)
    "<h2>$(& $enc $log.Component)</h2><p>$(& $enc $log.Path)<br>Errors: $errors &middot; Warnings: $warnings</p>" +
    "<table><tr><th>Time</th><th>Level</th><th>Message</th></tr>$($rows -join '')</table>"
}
if (-not $logs) { $sections = '<p>No FenleLio logs were found on this machine.</p>'; Write-Output 'No FenleLio logs found.' }

$html = @"
<!DOCTYPE html><html><head><meta charset="utf-8"><title>FenleLio Logs</title>
<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccc;padding:3px 6px;text-align:left}
tr.error td{background:#ffebee;color:#b71c1c}tr.warn td{background:#fff8e1}</style></head><body>
<h1>FenleLio Logs</h1><p>Computer: $([Environment]::MachineName)<br>Run: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')</p>
$($sections -join "`n")
</body></html>
"@
$reportDir = Join-Path (Join-Path ([Environment]::GetFolderPath('Desktop', 'DoNotVerify')) 'FenleLio Reports') 'reports'
New-Item -ItemType Directory -Force -Path $reportDir | Out-Null
$reportPath = Join-Path $reportDir ('ReadLogs_{0:yyyy-MM-dd_HHmmss}.html' -f (Get-Date))
Set-Content -Path $reportPath -Value $html -Encoding UTF8
Write-Output "Report: $reportPath"
if ($OpenAfter) {
    try { Invoke-Item -LiteralPath $reportPath } catch { Write-Output "Could not open the report: $($_.Exception.Message)" }
}
