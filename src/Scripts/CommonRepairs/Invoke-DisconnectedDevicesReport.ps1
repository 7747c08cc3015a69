<#
.SYNOPSIS
Lists devices that are installed but not present (greyed out in Device Manager). Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$devices = @(Get-PnpDevice | Where-Object { -not $_.Present } | Sort-Object Class, FriendlyName)
if ($devices.Count -eq 0) {
    Write-Output 'No disconnected (non-present) devices were found.'
    exit 0
}
foreach ($device in $devices) {
    $name = if ($device.FriendlyName) { $device.FriendlyName } else { $device.Name }
    Write-Output ('{0,-20} {1,-50} {2}' -f $device.Class, $name, $device.InstanceId)
}
Write-Output "$($devices.Count) disconnected device(s). They reappear when the hardware is connected again."
