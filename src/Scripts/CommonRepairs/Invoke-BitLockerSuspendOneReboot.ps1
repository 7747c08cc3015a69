<#
.SYNOPSIS
Suspends the BitLocker protectors of the selected drive until the next restart; they resume automatically after one reboot.
#>
[CmdletBinding()]
param(
    [string]$DriveLetter = 'C:'
)

if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, for example C:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()

& manage-bde.exe -protectors -disable $DriveLetter -RebootCount 1
if ($LASTEXITCODE -ne 0) {
    Write-Output "manage-bde could not suspend the protectors of $DriveLetter (exit code $LASTEXITCODE)."
    exit $LASTEXITCODE
}
Write-Output "Changed: BitLocker protectors on $DriveLetter are suspended for one reboot and resume automatically after it."
