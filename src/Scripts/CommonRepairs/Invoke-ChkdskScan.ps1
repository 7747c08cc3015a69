<#
.SYNOPSIS
    Runs an online CHKDSK scan (chkdsk /scan) of the selected volume. Nothing is scheduled or repaired offline.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. C:." }
if (-not (New-Object System.IO.DriveInfo($DriveLetter)).IsReady) { throw "Drive $DriveLetter is not ready." }

# Drops progress redraws (carriage-return updates) so the log keeps only the result lines.
filter Format-ToolLine {
    foreach ($line in ("$_" -replace "`0", '') -split "`r") {
        if ($line.Trim() -and $line -notmatch '^\s*Progress:') { $line.TrimEnd() }
    }
}

Write-Output "Running: chkdsk $DriveLetter /scan"
& chkdsk.exe $DriveLetter /scan 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
# chkdsk: 0 no errors, 1 errors fixed, 2 cleanup done or not done, 3 problems found that need an offline fix or the check failed.
if ($code -gt 2) {
    Write-Output "CHKDSK exit code ${code}: problems were found that it could not fix online, or the scan could not run. Consider 'CHKDSK spot fix' or 'CHKDSK fix on reboot'."
    exit $code
}
Write-Output "CHKDSK scan finished (exit code $code)."
exit 0
