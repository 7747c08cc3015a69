<#
.SYNOPSIS
Enables NTFS delete notifications (TRIM) with fsutil behavior set DisableDeleteNotify 0.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$fsutil = Join-Path $env:SystemRoot 'System32\fsutil.exe'

Write-Output 'Before:'
& $fsutil behavior query DisableDeleteNotify | ForEach-Object { if ($_.Trim()) { Write-Output ('  ' + $_.Trim()) } }

Write-Output 'Running: fsutil behavior set DisableDeleteNotify 0'
& $fsutil behavior set DisableDeleteNotify 0 | ForEach-Object { if ($_.Trim()) { Write-Output ('  ' + $_.Trim()) } }
if ($LASTEXITCODE -ne 0) { Write-Output "fsutil failed with exit code $LASTEXITCODE."; exit $LASTEXITCODE }

Write-Output 'After:'
& $fsutil behavior query DisableDeleteNotify | ForEach-Object { if ($_.Trim()) { Write-Output ('  ' + $_.Trim()) } }
Write-Output 'Changed: NTFS delete notifications (TRIM) are enabled (DisableDeleteNotify = 0).'
