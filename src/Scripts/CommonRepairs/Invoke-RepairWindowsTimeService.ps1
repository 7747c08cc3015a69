<#
.SYNOPSIS
Sets the Windows Time service to manual startup, starts it, and resynchronises the clock.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$w32tm = Join-Path $env:SystemRoot 'System32\w32tm.exe'
$service = Get-Service -Name W32Time -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Time service (W32Time) is not registered on this Windows.' }
Write-Output "Before: Windows Time is $($service.Status), start type $($service.StartType)."
if ($service.StartType -ne 'Manual') {
    Set-Service -Name W32Time -StartupType Manual
    Write-Output "Changed: start type set from $($service.StartType) to Manual."
}
if ($service.Status -ne 'Running') {
    Start-Service -Name W32Time
    Write-Output 'Changed: Windows Time service started.'
}

# Right after a start the service may have no time data yet, so the resync is retried.
$code = 1
$ErrorActionPreference = 'Continue'
for ($attempt = 1; $attempt -le 3 -and $code -ne 0; $attempt++) {
    if ($attempt -gt 1) { Start-Sleep -Seconds 5 }
    Write-Output "Running: w32tm /resync /rediscover (attempt $attempt)"
    & $w32tm /resync /rediscover | ForEach-Object { if ($_.Trim()) { Write-Output $_.Trim() } }
    $code = $LASTEXITCODE
}
$ErrorActionPreference = 'Stop'
$service = Get-Service -Name W32Time
Write-Output "After: Windows Time is $($service.Status), start type $($service.StartType). Time now $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')."
if ($code -ne 0) { Write-Output "The resync failed with exit code $code. Check the network connection and the time source."; exit $code }
