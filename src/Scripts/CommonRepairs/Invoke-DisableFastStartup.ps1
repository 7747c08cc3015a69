<#
.SYNOPSIS
Disables Fast Startup (hybrid boot) by setting HiberbootEnabled to 0; the hibernation setting itself is left unchanged.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$key = 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power'

$current = (Get-ItemProperty -LiteralPath $key -Name 'HiberbootEnabled' -ErrorAction SilentlyContinue).HiberbootEnabled
if ($null -eq $current) { Write-Output 'Fast Startup was: not set (Windows default)' } else { Write-Output "Fast Startup was: HiberbootEnabled=$current" }
if ($current -eq 0) {
    Write-Output 'Fast Startup is already disabled. Nothing changed.'
    return
}
New-ItemProperty -LiteralPath $key -Name 'HiberbootEnabled' -PropertyType DWord -Value 0 -Force | Out-Null
Write-Output "Changed: $key\HiberbootEnabled = 0. Fast Startup is disabled; full hibernation was not changed."
Write-Output 'The next shutdown performs a full shutdown, and cold boots may be slower.'
