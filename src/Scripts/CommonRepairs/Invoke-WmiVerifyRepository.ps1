<#
.SYNOPSIS
    Checks WMI repository consistency with winmgmt /verifyrepository. Read-only.
#>
[CmdletBinding()]
param()

Write-Output 'Running: winmgmt /verifyrepository'
& winmgmt.exe /verifyrepository 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
$code = $LASTEXITCODE
if ($code -ne 0) { Write-Output "winmgmt reported exit code $code ($('0x{0:X8}' -f $code)): the repository is inconsistent or could not be checked."; exit $code }
Write-Output 'WMI repository is consistent.'
