<#
.SYNOPSIS
Enables the Windows Recovery Environment for the running Windows installation, then shows its configuration.
#>
[CmdletBinding()]
param()

& "$env:SystemRoot\System32\reagentc.exe" /enable
if ($LASTEXITCODE -ne 0) {
    Write-Output "reagentc /enable failed with exit code $LASTEXITCODE. Check that the recovery image (Winre.wim) is present."
    exit $LASTEXITCODE
}
Write-Output 'Changed: Windows Recovery Environment enabled.'
& "$env:SystemRoot\System32\reagentc.exe" /info
