<#
.SYNOPSIS
Clears the local DNS resolver cache.
#>
[CmdletBinding()]
param()

& ipconfig.exe /flushdns
if ($LASTEXITCODE -ne 0) {
    Write-Output "ipconfig /flushdns failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Changed: the DNS resolver cache was cleared.'
