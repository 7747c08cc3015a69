<#
.SYNOPSIS
    Enables System Protection (restore points) on the selected drive and sets its shadow storage to at most 10% of the volume.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()
$drive = New-Object System.IO.DriveInfo($DriveLetter)
if (-not $drive.IsReady) { throw "Drive $DriveLetter is not ready." }
if ($drive.DriveType -ne 'Fixed' -or $drive.DriveFormat -ne 'NTFS') { throw "System Protection needs a fixed NTFS drive; $DriveLetter is $($drive.DriveType) $($drive.DriveFormat)." }

Enable-ComputerRestore -Drive "$DriveLetter\"
Write-Output "System Protection enabled on $DriveLetter."

Write-Output "Running: vssadmin resize shadowstorage /for=$DriveLetter /on=$DriveLetter /maxsize=10%"
$ErrorActionPreference = 'Continue'
& vssadmin.exe resize shadowstorage "/for=$DriveLetter" "/on=$DriveLetter" /maxsize=10% 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
$code = $LASTEXITCODE
& vssadmin.exe list shadowstorage "/for=$DriveLetter" 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
if ($code -ne 0) {
    Write-Output "Shadow storage could not be sized (exit code $code); System Protection stays enabled. If no storage association exists yet, Windows creates one with the first restore point: run 'Create restore point', then this action again."
    exit $code
}
Write-Output "Shadow storage for $DriveLetter set to a maximum of 10% of the volume."
