<#
.SYNOPSIS
Lists present devices that report a problem status or a Configuration Manager error code. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$devices = @(Get-PnpDevice -PresentOnly |
    Where-Object { $_.ConfigManagerErrorCode -ne 0 -or $_.Status -ne 'OK' } |
    Sort-Object Class, FriendlyName)
if ($devices.Count -eq 0) {
    Write-Output 'No present device reports a problem.'
    exit 0
}
foreach ($device in $devices) {
    $name = if ($device.FriendlyName) { $device.FriendlyName } else { $device.Name }
    Write-Output ('Code {0,-3} {1,-9} {2,-18} {3}' -f $device.ConfigManagerErrorCode, $device.Status, $device.Class, $name)
    Write-Output "         $($device.InstanceId)"
}
Write-Output "$($devices.Count) problem device(s). Code 28 = no driver, 10 = cannot start, 22 = disabled, 43 = stopped after reporting problems."
