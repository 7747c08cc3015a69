<#
.SYNOPSIS
    Runs DISM /CheckHealth: reports whether the running Windows image is already flagged as corrupt. Changes nothing.
#>
[CmdletBinding()]
param()

# Drops DISM's progress-bar redraws so the log keeps only the result lines.
filter Format-ToolLine {
    foreach ($line in "$_" -split "`r") {
        if ($line.Trim() -and $line -notmatch '^\s*\[[= ]*[\d.,]+%[= ]*\]\s*$') { $line.TrimEnd() }
    }
}

Write-Output 'Running: DISM /Online /Cleanup-Image /CheckHealth'
& dism.exe /Online /Cleanup-Image /CheckHealth 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
if ($code -eq 3010) { Write-Output 'DISM CheckHealth finished. A restart is required to complete it.'; exit 0 }
if ($code -ne 0) { Write-Output "DISM failed with exit code $code ($('0x{0:X8}' -f $code)). See $env:SystemRoot\Logs\DISM\dism.log."; exit $code }
Write-Output 'DISM CheckHealth finished.'
