<#
.SYNOPSIS
Flushes cached file system writes of the selected drive with Write-VolumeCache, when Windows provides that command.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. E:." }
$letter = $DriveLetter.Substring(0, 1).ToUpperInvariant()

if (-not (Get-Command Write-VolumeCache -ErrorAction SilentlyContinue)) {
    throw 'This Windows does not provide the Write-VolumeCache command, so the cache cannot be flushed from here. Use Safely Remove Hardware instead.'
}
$volume = Get-Volume -DriveLetter $letter
Write-Output "Flushing cached writes for drive ${letter}: ($($volume.FileSystemLabel), $($volume.FileSystem), $($volume.DriveType))"
Write-VolumeCache -DriveLetter $letter
Write-Output "Cached writes for drive ${letter}: were flushed to the device. Keep using Safely Remove Hardware before unplugging."
