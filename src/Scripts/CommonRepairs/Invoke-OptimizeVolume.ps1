<#
.SYNOPSIS
Runs Windows drive optimization on the selected drive; Windows chooses TRIM (retrim) or defrag from the media type.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
$letter = $DriveLetter.Substring(0, 1).ToUpperInvariant()

$volume = Get-Volume -DriveLetter $letter
Write-Output "Drive ${letter}: $($volume.FileSystem), $($volume.DriveType), $('{0:N1}' -f ($volume.Size / 1GB)) GB"
Write-Output "Running: Optimize-Volume -DriveLetter $letter"
# Without -Defrag or -ReTrim, Optimize-Volume picks the operation that fits the media type.
Optimize-Volume -DriveLetter $letter -Verbose 4>&1 | ForEach-Object { Write-Output ([string]$_) }
Write-Output "Optimization of drive ${letter}: finished."
