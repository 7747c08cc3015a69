<#
.SYNOPSIS
Restores Windows Error Reporting: removes the disabling policy value and sets the reporting service (WerSvc) back to manual startup.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$policyKey = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting'
$settingKey = 'HKLM:\SOFTWARE\Microsoft\Windows\Windows Error Reporting'

if ($null -ne (Get-ItemProperty -LiteralPath $policyKey -Name 'Disabled' -ErrorAction SilentlyContinue)) {
    Remove-ItemProperty -LiteralPath $policyKey -Name 'Disabled'
    Write-Output "Changed: removed policy $policyKey\Disabled."
} else {
    Write-Output 'The Windows Error Reporting policy does not disable reporting.'
}
if ((Get-ItemProperty -LiteralPath $settingKey -Name 'Disabled' -ErrorAction SilentlyContinue).Disabled -eq 1) {
    Set-ItemProperty -LiteralPath $settingKey -Name 'Disabled' -Value 0
    Write-Output "Changed: $settingKey\Disabled = 0."
}

$service = Get-Service -Name WerSvc -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Error Reporting service (WerSvc) is not present on this Windows.' }
# Manual (trigger start) is the Windows default for WerSvc.
if ($service.StartType -ne 'Manual') {
    Set-Service -Name WerSvc -StartupType Manual
    Write-Output "Changed: WerSvc start type set from $($service.StartType) to Manual."
} else {
    Write-Output 'WerSvc start type is already Manual.'
}
Write-Output 'Windows Error Reporting is enabled.'
