<#
.SYNOPSIS
Sets every connected Public network profile to Private. Domain networks are left as they are.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$networks = @(Get-NetConnectionProfile)
if ($networks.Count -eq 0) {
    Write-Output 'No connected network profile was found. Nothing was changed.'
    exit 0
}

$changed = 0
foreach ($network in $networks) {
    $label = "'$($network.Name)' on $($network.InterfaceAlias)"
    if ($network.NetworkCategory -eq 'Public') {
        Set-NetConnectionProfile -InterfaceIndex $network.InterfaceIndex -NetworkCategory Private
        Write-Output "Changed: $label from Public to Private."
        $changed++
    }
    else {
        Write-Output "Unchanged: $label is already $($network.NetworkCategory)."
    }
}
Write-Output "$changed network profile(s) changed to Private."
