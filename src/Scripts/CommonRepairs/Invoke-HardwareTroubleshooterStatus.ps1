<#
.SYNOPSIS
Checks whether the legacy hardware troubleshooter (msdt.exe -id DeviceDiagnostic) is still available on this Windows installation. Changes nothing.
#>
[CmdletBinding()]
param()

$version = Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -ErrorAction SilentlyContinue
Write-Output "Windows: $($version.ProductName) $($version.DisplayVersion), build $($version.CurrentBuild).$($version.UBR)"

$msdt = Join-Path $env:SystemRoot 'System32\msdt.exe'
$package = Join-Path $env:SystemRoot 'diagnostics\system\Device'
$hasMsdt = Test-Path -LiteralPath $msdt
$hasPackage = Test-Path -LiteralPath $package
Write-Output ('Diagnostic tool {0}: {1}' -f $msdt, $(if ($hasMsdt) { 'present' } else { 'missing' }))
Write-Output ('Hardware troubleshooter package {0}: {1}' -f $package, $(if ($hasPackage) { 'present' } else { 'missing' }))

if ($hasMsdt -and $hasPackage) {
    Write-Output 'Result: the legacy hardware troubleshooter is available. Use "Open hardware troubleshooter".'
}
else {
    Write-Output 'Result: the legacy hardware troubleshooter has been removed. Use "Open supported troubleshooters".'
}
