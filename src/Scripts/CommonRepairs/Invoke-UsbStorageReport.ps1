<#
.SYNOPSIS
Identifies the selected drive's backing disk, bus type, model, serial, capacity and removal policy, with safe-removal notes. Changes nothing.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. E:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()

$logical = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='$DriveLetter'"
if (-not $logical) { throw "Drive $DriveLetter was not found." }
$partition = Get-CimAssociatedInstance -InputObject $logical -ResultClassName Win32_DiskPartition | Select-Object -First 1
if (-not $partition) { throw "Drive $DriveLetter is not a partition of a local disk." }
$disk = Get-CimAssociatedInstance -InputObject $partition -ResultClassName Win32_DiskDrive | Select-Object -First 1
if (-not $disk) { throw "The disk behind drive $DriveLetter was not found." }

$busType = $disk.InterfaceType
try { $busType = [string](Get-Disk -Number $disk.Index).BusType } catch { }
$types = @{ 2 = 'Removable'; 3 = 'Fixed'; 4 = 'Network'; 5 = 'Optical' }

Write-Output "Drive ${DriveLetter} '$($logical.VolumeName)' $($logical.FileSystem), $($types[[int]$logical.DriveType])"
Write-Output ('  Capacity: {0:N1} GB, free {1:N1} GB' -f ($logical.Size / 1GB), ($logical.FreeSpace / 1GB))
Write-Output "Backing disk $($disk.Index): $($disk.Model)"
Write-Output "  Bus type:  $busType"
Write-Output "  Serial:    $(([string]$disk.SerialNumber).Trim())"
Write-Output "  Media:     $($disk.MediaType)"
Write-Output ('  Disk size: {0:N1} GB' -f ($disk.Size / 1GB))
Write-Output "  Device:    $($disk.PNPDeviceID)"

# Classpnp reads UserRemovalPolicy when the disk starts: 2 = orderly removal (Better Performance), 3 = surprise removal (Quick Removal).
$policyKey = "HKLM:\SYSTEM\CurrentControlSet\Enum\$($disk.PNPDeviceID)\Device Parameters\Classpnp"
$policy = (Get-ItemProperty -LiteralPath $policyKey -Name 'UserRemovalPolicy' -ErrorAction SilentlyContinue).UserRemovalPolicy
switch ($policy) {
    2 { $policyText = 'Better Performance (write caching, safe eject required)' }
    3 { $policyText = 'Quick Removal (no write caching)' }
    default { $policyText = 'Windows default' }
}
Write-Output "  Removal policy: $policyText"

Write-Output 'Notes:'
if ($busType -ne 'USB') {
    Write-Output "  Drive $DriveLetter is not on a USB bus ($busType); the USB Storage actions are meant for USB drives."
}
if ($env:SystemDrive -ieq $DriveLetter) {
    Write-Output "  Drive $DriveLetter holds the running Windows; do not remove it."
}
if ($policy -eq 2) {
    Write-Output '  Writes may still be cached: always use Safely Remove Hardware (or "Safely eject selected USB drive") before unplugging.'
} else {
    Write-Output '  Wait until copies finish before unplugging; Safely Remove Hardware is still the safest way to remove the drive.'
}
