<#
.SYNOPSIS
    Restarts the Windows print spooler service (Spooler). Active print jobs may be interrupted.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$service = Get-Service -Name Spooler -ErrorAction SilentlyContinue
if (-not $service) { throw 'The print spooler service (Spooler) is not installed.' }
if ($service.StartType -eq 'Disabled') { throw 'The print spooler service is disabled; it was not started.' }

Write-Output "Print spooler was $($service.Status)."
if ($service.Status -eq 'Stopped') { Start-Service -Name Spooler } else { Restart-Service -Name Spooler -Force }
$service.Refresh()
Write-Output "Print spooler restarted; it is now $($service.Status)."
