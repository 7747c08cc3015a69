<#
.SYNOPSIS
Reports each physical disk's model, serial, media type, bus type, size, operational status and health status. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'

$disks = @(Get-PhysicalDisk | Sort-Object { $_.DeviceId -as [int] }, DeviceId)
if ($disks.Count -eq 0) { throw 'No physical disks were reported by Windows.' }

foreach ($disk in $disks) {
    Write-Output "Disk $($disk.DeviceId): $($disk.FriendlyName)"
    Write-Output "  Serial:             $(([string]$disk.SerialNumber).Trim())"
    Write-Output "  Media type:         $($disk.MediaType)"
    Write-Output "  Bus type:           $($disk.BusType)"
    Write-Output ('  Size:               {0:N1} GB' -f ($disk.Size / 1GB))
    Write-Output "  Operational status: $($disk.OperationalStatus -join ', ')"
    Write-Output "  Health status:      $($disk.HealthStatus)"
}

$unhealthy = @($disks | Where-Object { [string]$_.HealthStatus -ne 'Healthy' })
if ($unhealthy.Count -gt 0) {
    Write-Output "Warning: $($unhealthy.Count) disk(s) do not report Healthy. Back up data before further repairs."
} else {
    Write-Output 'All disks report Healthy.'
}
