<#
.SYNOPSIS
Lists the members of the local Administrators group. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$sid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-32-544')
$groupName = $sid.Translate([System.Security.Principal.NTAccount]).Value.Split('\')[-1]
Write-Output "Members of the local group $groupName ($sid):"

try {
    $members = @(Get-LocalGroupMember -SID $sid | Sort-Object ObjectClass, Name)
    foreach ($m in $members) {
        Write-Output ('  {0,-45} {1,-6} {2,-14} {3}' -f $m.Name, $m.ObjectClass, $m.PrincipalSource, $m.SID)
    }
    Write-Output "$($members.Count) member(s)."
} catch {
    # Get-LocalGroupMember fails when the group holds an orphaned or cloud SID; net localgroup still lists it.
    Write-Output "Get-LocalGroupMember failed ($($_.Exception.Message)); using net localgroup."
    $lines = @(& net.exe localgroup $groupName)
    if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
    $lines | Where-Object { $_.Trim() } | ForEach-Object { Write-Output "  $_" }
}
