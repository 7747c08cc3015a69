<#
.SYNOPSIS
Disables the Windows Recovery Environment for partition or recovery maintenance, then shows its configuration.
#>
[CmdletBinding()]
param()

& "$env:SystemRoot\System32\reagentc.exe" /disable
if ($LASTEXITCODE -ne 0) {
    Write-Output "reagentc /disable failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Changed: Windows Recovery Environment disabled. Run "Enable Windows RE" when the maintenance is complete.'
& "$env:SystemRoot\System32\reagentc.exe" /info
