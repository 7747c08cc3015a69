<#
.SYNOPSIS
Sets the Print Spooler service to automatic startup and starts it.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$service = Get-Service -Name Spooler
Write-Output "Before: Print Spooler is $($service.Status), start type $($service.StartType)."
if ($service.StartType -ne 'Automatic') {
    Set-Service -Name Spooler -StartupType Automatic
    Write-Output "Changed: start type set from $($service.StartType) to Automatic."
}
if ($service.Status -ne 'Running') {
    Start-Service -Name Spooler
    Write-Output 'Changed: Print Spooler started.'
}
$service = Get-Service -Name Spooler
Write-Output "After: Print Spooler is $($service.Status), start type $($service.StartType)."
