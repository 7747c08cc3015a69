<#
.SYNOPSIS
Resets the Winsock catalog with netsh. A reboot is usually required afterwards.
#>
[CmdletBinding()]
param()

& netsh.exe winsock reset
if ($LASTEXITCODE -ne 0) {
    Write-Output "netsh winsock reset failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Changed: the Winsock catalog was reset. Restart the computer to complete the reset.'
