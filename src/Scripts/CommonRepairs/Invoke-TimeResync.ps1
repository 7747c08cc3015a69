<#
.SYNOPSIS
Asks the Windows Time service to resynchronise the clock now (w32tm /resync).
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$w32tm = Join-Path $env:SystemRoot 'System32\w32tm.exe'
$service = Get-Service -Name W32Time -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Time service (W32Time) is not installed. Use "Repair Windows Time service".' }
if ($service.Status -ne 'Running') { throw "The Windows Time service is $($service.Status). Use 'Repair Windows Time service' to start it and resync." }

Write-Output "Time before: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')"
Write-Output 'Running: w32tm /resync'
& $w32tm /resync | ForEach-Object { if ($_.Trim()) { Write-Output $_.Trim() } }
$code = $LASTEXITCODE
Write-Output "Time after: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')"
if ($code -ne 0) { Write-Output "w32tm /resync failed with exit code $code."; exit $code }
