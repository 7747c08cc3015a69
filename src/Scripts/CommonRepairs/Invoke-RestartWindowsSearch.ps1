<#
.SYNOPSIS
    Restarts the Windows Search service (WSearch). The index is kept.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$service = Get-Service -Name WSearch -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Search service (WSearch) is not installed.' }
if ($service.StartType -eq 'Disabled') { throw "Windows Search is disabled. Use 'Repair Windows Search service startup' to enable and start it." }

Write-Output "Windows Search was $($service.Status)."
if ($service.Status -eq 'Stopped') { Start-Service -Name WSearch } else { Restart-Service -Name WSearch -Force }
$service.Refresh()
Write-Output "Windows Search restarted; it is now $($service.Status). The index was not changed."
