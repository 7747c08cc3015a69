<#
.SYNOPSIS
Stops the Print Spooler, deletes the queued spool files and starts the spooler again. Queued print jobs are removed.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$folder = (Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control\Print\Printers' -Name DefaultSpoolDirectory -ErrorAction SilentlyContinue).DefaultSpoolDirectory
if (-not $folder) { $folder = Join-Path $env:SystemRoot 'System32\spool\PRINTERS' }

Stop-Service -Name Spooler -Force
Write-Output 'Stopped the Print Spooler.'
$failed = 0
try {
    $files = @(Get-ChildItem -LiteralPath $folder -File -Force -ErrorAction SilentlyContinue)
    foreach ($file in $files) {
        try { Remove-Item -LiteralPath $file.FullName -Force }
        catch { Write-Output "Could not delete $($file.FullName): $($_.Exception.Message)"; $failed++ }
    }
    Write-Output "Changed: deleted $($files.Count - $failed) spool file(s) from $folder."
}
finally {
    Start-Service -Name Spooler
    Write-Output 'Started the Print Spooler.'
}
if ($failed -gt 0) { exit 1 }
