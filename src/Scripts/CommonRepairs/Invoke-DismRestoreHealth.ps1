<#
.SYNOPSIS
    Runs DISM /RestoreHealth: repairs the running Windows component store (from Windows Update unless policy sets another source).
#>
[CmdletBinding()]
param()

# Drops DISM's progress-bar redraws so the log keeps only the result lines.
filter Format-ToolLine {
    foreach ($line in "$_" -split "`r") {
        if ($line.Trim() -and $line -notmatch '^\s*\[[= ]*[\d.,]+%[= ]*\]\s*$') { $line.TrimEnd() }
    }
}

Write-Output 'Running: DISM /Online /Cleanup-Image /RestoreHealth'
& dism.exe /Online /Cleanup-Image /RestoreHealth 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
if ($code -eq 3010) { Write-Output 'DISM RestoreHealth finished; the component store was checked and repaired where needed. A restart is required to complete it.'; exit 0 }
if ($code -ne 0) { Write-Output "DISM failed with exit code $code ($('0x{0:X8}' -f $code)). See $env:SystemRoot\Logs\DISM\dism.log."; exit $code }
Write-Output 'DISM RestoreHealth finished; the component store was checked and repaired where needed.'
