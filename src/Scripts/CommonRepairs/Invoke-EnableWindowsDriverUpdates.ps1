<#
.SYNOPSIS
Sets the local driver update registry settings back to allow driver updates from Windows Update. MDM and update server settings are only reported.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$state = @{ Changes = 0 }
function Remove-PolicyValue([string]$Key, [string]$Name) {
    $value = (Get-ItemProperty -LiteralPath $Key -Name $Name -ErrorAction SilentlyContinue).$Name
    if ($null -ne $value) {
        Remove-ItemProperty -LiteralPath $Key -Name $Name
        Write-Output "Changed: removed $Key\$Name (was $value)."
        $state.Changes++
    }
}
function Set-AllowValue([string]$Key, [string]$Name, [int]$Allow) {
    $value = (Get-ItemProperty -LiteralPath $Key -Name $Name -ErrorAction SilentlyContinue).$Name
    if ($null -ne $value -and $value -ne $Allow) {
        Set-ItemProperty -LiteralPath $Key -Name $Name -Value $Allow -Type DWord
        Write-Output "Changed: set $Key\$Name to $Allow (was $value)."
        $state.Changes++
    }
}

Remove-PolicyValue 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate' 'ExcludeWUDriversInQualityUpdate'
Remove-PolicyValue 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\DriverSearching' 'DontSearchWindowsUpdate'
Remove-PolicyValue 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\DriverSearching' 'SearchOrderConfig'
Remove-PolicyValue 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\Device Metadata' 'PreventDeviceMetadataFromNetwork'
Set-AllowValue 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings' 'ExcludeWUDriversInQualityUpdate' 0
Set-AllowValue 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching' 'SearchOrderConfig' 1
Set-AllowValue 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata' 'PreventDeviceMetadataFromNetwork' 0

if ((Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Microsoft\PolicyManager\current\device\Update' -Name ExcludeWUDriversInQualityUpdate -ErrorAction SilentlyContinue).ExcludeWUDriversInQualityUpdate -eq 1) {
    Write-Output 'Not changed: an MDM policy (for example Intune) excludes drivers; change it in the management console.'
}
if ((Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU' -Name UseWUServer -ErrorAction SilentlyContinue).UseWUServer -eq 1) {
    Write-Output 'Not changed: updates come from an internal update server, which usually offers no drivers.'
}
if ($state.Changes -eq 0) { Write-Output 'No local setting blocked driver updates. Nothing was changed.' }
else { Write-Output "$($state.Changes) setting(s) changed. Domain, Intune or Group Policy may set them back at the next policy refresh." }
