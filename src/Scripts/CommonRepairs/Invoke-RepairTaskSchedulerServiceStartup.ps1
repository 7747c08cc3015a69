<#
.SYNOPSIS
Restores the Task Scheduler service (Schedule) to automatic startup and starts it.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$key = 'HKLM:\SYSTEM\CurrentControlSet\Services\Schedule'
$service = Get-Service -Name Schedule -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Task Scheduler service (Schedule) is not registered on this Windows.' }
Write-Output "Before: Task Scheduler is $($service.Status), start type $($service.StartType)."

$restartNeeded = $false
if ($service.StartType -ne 'Automatic') {
    # Windows protects this service from Set-Service; the registry start value is the supported fallback and needs a restart.
    try {
        Set-Service -Name Schedule -StartupType Automatic
        Write-Output "Changed: start type set from $($service.StartType) to Automatic."
    } catch {
        Set-ItemProperty -LiteralPath $key -Name 'Start' -Value 2
        Write-Output "Changed: $key\Start = 2 (Automatic). Windows applies it after a restart."
        $restartNeeded = $true
    }
}
if ((Get-ItemProperty -LiteralPath $key -Name 'DelayedAutostart' -ErrorAction SilentlyContinue).DelayedAutostart -eq 1) {
    Set-ItemProperty -LiteralPath $key -Name 'DelayedAutostart' -Value 0
    Write-Output "Changed: $key\DelayedAutostart = 0."
}

$service = Get-Service -Name Schedule
if ($service.Status -ne 'Running') {
    try {
        Start-Service -Name Schedule
        Write-Output 'Changed: Task Scheduler started.'
    } catch {
        Write-Output "Task Scheduler could not be started now: $($_.Exception.Message)"
        if ($restartNeeded) { Write-Output 'Restart Windows; the service starts with the restored startup setting.' }
        exit 1
    }
}
$service = Get-Service -Name Schedule
Write-Output "After: Task Scheduler is $($service.Status), start type $($service.StartType)."
