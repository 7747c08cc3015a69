<#
.SYNOPSIS
Analyzes the optimization (fragmentation) status of the selected drive with Optimize-Volume -Analyze. Changes nothing.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
$letter = $DriveLetter.Substring(0, 1).ToUpperInvariant()

$volume = Get-Volume -DriveLetter $letter
$diskNumber = [string](Get-Partition -DriveLetter $letter).DiskNumber
$media = (Get-PhysicalDisk | Where-Object { $_.DeviceId -eq $diskNumber } | Select-Object -First 1).MediaType
if (-not $media) { $media = 'unknown' }
Write-Output "Drive ${letter}: $($volume.FileSystem) on disk $diskNumber, media type $media, $('{0:N1}' -f ($volume.Size / 1GB)) GB"
Write-Output "Running: Optimize-Volume -DriveLetter $letter -Analyze"
# The analysis report is written to the verbose stream.
Optimize-Volume -DriveLetter $letter -Analyze -Verbose 4>&1 | ForEach-Object { Write-Output ([string]$_) }
Write-Output 'Analysis finished. Nothing was changed.'
