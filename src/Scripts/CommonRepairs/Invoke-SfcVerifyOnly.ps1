<#
.SYNOPSIS
    Runs sfc /verifyonly: checks protected system files of the running Windows without repairing them.
#>
[CmdletBinding()]
param()

# sfc writes UTF-16 text: the NUL bytes are removed and the percentage redraws dropped.
filter Format-ToolLine {
    foreach ($line in ("$_" -replace "`0", '') -split "`r") {
        if ($line.Trim() -and $line -notmatch '\d+%\s*\S*\s*\S*\.?\s*$') { $line.TrimEnd() }
    }
}

Write-Output 'Running: sfc /verifyonly'
& sfc.exe /verifyonly 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
Write-Output "Details are in $env:SystemRoot\Logs\CBS\CBS.log."
if ($code -ne 0) { Write-Output "sfc finished with exit code $code."; exit $code }
