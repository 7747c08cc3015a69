<#
.SYNOPSIS
Resets the TCP/IP stack with netsh. A reboot is usually required afterwards.
#>
[CmdletBinding()]
param()

& netsh.exe int ip reset
if ($LASTEXITCODE -ne 0) {
    Write-Output "netsh int ip reset failed with exit code $LASTEXITCODE. Review the lines above for the setting that could not be reset."
    exit $LASTEXITCODE
}
Write-Output 'Changed: the TCP/IP stack settings were reset. Restart the computer to complete the reset.'
