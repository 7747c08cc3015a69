<#
.SYNOPSIS
    Reports whether the selected volume is marked dirty (fsutil dirty query). Read-only.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
if (-not (New-Object System.IO.DriveInfo($DriveLetter)).IsReady) { throw "Drive $DriveLetter is not ready." }

& fsutil.exe dirty query $DriveLetter 2>&1 | ForEach-Object { "$_" }
if ($LASTEXITCODE -ne 0) { Write-Output "fsutil failed with exit code $LASTEXITCODE."; exit $LASTEXITCODE }
