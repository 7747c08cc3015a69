<#
.SYNOPSIS
Reports temperature, wear, power-on hours and read/write error counters for each physical disk, where the device exposes them. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'

function Show([string]$Label, $Value, [string]$Unit = '') {
    if ($null -eq $Value) { $text = 'not exposed' } else { $text = "$Value$Unit" }
    Write-Output ('  {0,-26} {1}' -f ($Label + ':'), $text)
}

$disks = @(Get-PhysicalDisk | Sort-Object { $_.DeviceId -as [int] }, DeviceId)
if ($disks.Count -eq 0) { throw 'No physical disks were reported by Windows.' }

foreach ($disk in $disks) {
    Write-Output "Disk $($disk.DeviceId): $($disk.FriendlyName) ($($disk.BusType), $($disk.MediaType))"
    try {
        $c = $disk | Get-StorageReliabilityCounter
    } catch {
        Write-Output "  Reliability counters are not available: $($_.Exception.Message)"
        continue
    }
    if (-not $c) { Write-Output '  Reliability counters are not exposed by this device.'; continue }
    Show 'Temperature' $c.Temperature ' C'
    Show 'Maximum temperature' $c.TemperatureMax ' C'
    Show 'Wear' $c.Wear '%'
    Show 'Power-on hours' $c.PowerOnHours
    Show 'Start/stop cycles' $c.StartStopCycleCount
    Show 'Read errors (total)' $c.ReadErrorsTotal
    Show 'Read errors (corrected)' $c.ReadErrorsCorrected
    Show 'Read errors (uncorrected)' $c.ReadErrorsUncorrected
    Show 'Write errors (total)' $c.WriteErrorsTotal
    Show 'Write errors (corrected)' $c.WriteErrorsCorrected
    Show 'Write errors (uncorrected)' $c.WriteErrorsUncorrected
}
