<#
.SYNOPSIS
    Salvages the WMI repository with winmgmt /salvagerepository, which rebuilds it while keeping readable data.
#>
[CmdletBinding()]
param()

Write-Output 'Running: winmgmt /salvagerepository'
& winmgmt.exe /salvagerepository 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
$code = $LASTEXITCODE
if ($code -ne 0) { Write-Output "winmgmt failed with exit code $code ($('0x{0:X8}' -f $code)). The repository was not salvaged."; exit $code }
Write-Output 'The WMI repository was salvaged. Checking consistency:'
& winmgmt.exe /verifyrepository 2>&1 | ForEach-Object { "$_" } | Where-Object { $_.Trim() }
if ($LASTEXITCODE -ne 0) { Write-Output "The repository is still inconsistent (exit code $LASTEXITCODE)."; exit $LASTEXITCODE }
