<#
.SYNOPSIS
Shows the boot manager and boot loader entries of the active boot configuration (bcdedit /enum). Changes nothing.
#>
[CmdletBinding()]
param()

& "$env:SystemRoot\System32\bcdedit.exe" /enum
if ($LASTEXITCODE -ne 0) {
    Write-Output "bcdedit /enum failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
