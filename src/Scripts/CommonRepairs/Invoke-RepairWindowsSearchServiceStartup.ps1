<#
.SYNOPSIS
    Sets the Windows Search service (WSearch) back to delayed automatic startup and starts it.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$service = Get-Service -Name WSearch -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Search service (WSearch) is not installed.' }
Write-Output "Before: startup type $($service.StartType), status $($service.Status)."

$ErrorActionPreference = 'Continue'
& sc.exe config WSearch start= delayed-auto 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
$ErrorActionPreference = 'Stop'
if ($LASTEXITCODE -ne 0) { Write-Output "sc.exe config failed with exit code $LASTEXITCODE."; exit $LASTEXITCODE }
Write-Output 'Changed: startup type set to Automatic (Delayed Start).'

if ($service.Status -ne 'Running') { Start-Service -Name WSearch; Write-Output 'Started Windows Search.' }
$service.Refresh()
Write-Output "After: status $($service.Status)."
