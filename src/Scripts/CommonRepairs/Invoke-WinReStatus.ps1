<#
.SYNOPSIS
Shows the Windows Recovery Environment configuration (reagentc /info). Changes nothing.
#>
[CmdletBinding()]
param()

& "$env:SystemRoot\System32\reagentc.exe" /info
if ($LASTEXITCODE -ne 0) {
    Write-Output "reagentc /info failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
