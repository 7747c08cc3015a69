<#
.SYNOPSIS
    Schedules a CHKDSK spot fix (chkdsk /spotfix) of the selected NTFS volume for the next restart by answering its prompts.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()
$drive = New-Object System.IO.DriveInfo($DriveLetter)
if (-not $drive.IsReady) { throw "Drive $DriveLetter is not ready." }
if ($drive.DriveFormat -ne 'NTFS') { throw "Spot fix needs an NTFS volume; $DriveLetter is $($drive.DriveFormat)." }

# A volume in use asks to schedule (Y). A non-system volume first asks to force a dismount,
# which is declined (N) so nothing is dismounted; if the volume is not in use at all, CHKDSK runs now.
if ($DriveLetter -eq $env:SystemDrive.ToUpperInvariant()) { $answers = @('Y') } else { $answers = @('N', 'Y') }
Write-Output "Running: chkdsk $DriveLetter /spotfix"
$answers | & chkdsk.exe $DriveLetter /spotfix 2>&1 | ForEach-Object { "$_" -replace "`0", '' } | Where-Object { $_.Trim() -and $_ -notmatch '^\s*Progress:' }
$code = $LASTEXITCODE
$status = @(& chkntfs.exe $DriveLetter 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() })
$status
if ($status -match 'schedul') { Write-Output "CHKDSK /spotfix is scheduled for $DriveLetter. Restart Windows to let it run."; exit 0 }
if ($code -le 2) { Write-Output "CHKDSK finished with exit code $code; its output above shows whether it was scheduled for the next restart or ran now."; exit 0 }
Write-Output "CHKDSK could not schedule the repair (exit code $code)."
exit $code
