<#
.SYNOPSIS
Asks Plug and Play to scan for hardware changes, like Device Manager's "Scan for hardware changes".
#>
[CmdletBinding()]
param()

& pnputil.exe /scan-devices
if ($LASTEXITCODE -ne 0) {
    Write-Output "pnputil /scan-devices failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Plug and Play rescanned the hardware. New devices are installed as they are found.'
