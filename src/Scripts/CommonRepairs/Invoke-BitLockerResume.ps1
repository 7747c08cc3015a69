<#
.SYNOPSIS
Resumes (re-enables) the BitLocker protectors of the selected drive.
#>
[CmdletBinding()]
param(
    [string]$DriveLetter = 'C:'
)

if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, for example C:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()

& manage-bde.exe -protectors -enable $DriveLetter
if ($LASTEXITCODE -ne 0) {
    Write-Output "manage-bde could not resume the protectors of $DriveLetter (exit code $LASTEXITCODE)."
    exit $LASTEXITCODE
}
Write-Output "Changed: BitLocker protectors on $DriveLetter are resumed."
