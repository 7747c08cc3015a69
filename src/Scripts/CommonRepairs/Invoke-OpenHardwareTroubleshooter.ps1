<#
.SYNOPSIS
Opens the legacy hardware troubleshooter (msdt.exe -id DeviceDiagnostic) when this Windows installation still has it.
#>
[CmdletBinding()]
param()

$msdt = Join-Path $env:SystemRoot 'System32\msdt.exe'
if (-not (Test-Path -LiteralPath $msdt) -or -not (Test-Path -LiteralPath (Join-Path $env:SystemRoot 'diagnostics\system\Device'))) {
    Write-Output 'The legacy hardware troubleshooter is not available on this Windows installation. Use "Open supported troubleshooters" instead.'
    exit 1
}
Start-Process -FilePath $msdt -ArgumentList '-id', 'DeviceDiagnostic' -ErrorAction Stop
Write-Output 'Opened the hardware troubleshooter. Follow its steps in the new window.'
