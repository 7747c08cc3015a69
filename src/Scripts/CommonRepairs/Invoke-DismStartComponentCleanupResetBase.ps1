<#
.SYNOPSIS
    Runs DISM /StartComponentCleanup /ResetBase: removes all superseded components, so updates installed now can no longer be uninstalled.
#>
[CmdletBinding()]
param()

# Drops DISM's progress-bar redraws so the log keeps only the result lines.
filter Format-ToolLine {
    foreach ($line in "$_" -split "`r") {
        if ($line.Trim() -and $line -notmatch '^\s*\[[= ]*[\d.,]+%[= ]*\]\s*$') { $line.TrimEnd() }
    }
}

Write-Output 'Running: DISM /Online /Cleanup-Image /StartComponentCleanup /ResetBase'
& dism.exe /Online /Cleanup-Image /StartComponentCleanup /ResetBase 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
if ($code -eq 3010) { Write-Output 'Component cleanup with ResetBase finished: superseded components were removed and current updates can no longer be uninstalled. A restart is required to complete it.'; exit 0 }
if ($code -ne 0) { Write-Output "DISM failed with exit code $code ($('0x{0:X8}' -f $code)). See $env:SystemRoot\Logs\DISM\dism.log."; exit $code }
Write-Output 'Component cleanup with ResetBase finished: superseded components were removed and current updates can no longer be uninstalled.'
