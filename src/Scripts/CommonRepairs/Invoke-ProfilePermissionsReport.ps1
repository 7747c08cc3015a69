<#
.SYNOPSIS
Shows the owner and access rules of the selected user profile folder, and the owner of each top-level folder in it. Changes nothing.
#>
[CmdletBinding()]
param([string]$ProfileName = '', [string]$ProfilePath = '', [string]$WindowsDrive = '')

$ErrorActionPreference = 'Stop'
if ([string]::IsNullOrWhiteSpace($ProfilePath)) { throw 'No user profile was selected.' }
$ProfilePath = $ProfilePath.TrimEnd('\')
if (-not (Test-Path -LiteralPath $ProfilePath -PathType Container)) { throw "The profile folder $ProfilePath was not found." }
$profileItem = Get-Item -LiteralPath $ProfilePath -Force
if (-not $profileItem.Parent) { throw "$ProfilePath is a drive root, not a user profile folder." }
if ($profileItem.Attributes -band [IO.FileAttributes]::ReparsePoint) { throw "$ProfilePath is a link, not a user profile folder." }
Write-Output "Profile: $ProfileName ($ProfilePath) on Windows drive $WindowsDrive"

try {
    $acl = Get-Acl -LiteralPath $ProfilePath
} catch {
    throw "The permissions of $ProfilePath cannot be read ($($_.Exception.Message)). Administrators may be blocked; see 'Take ownership of profile'."
}
Write-Output "Owner: $($acl.Owner)"
if ($acl.AreAccessRulesProtected) { Write-Output 'Inheritance: disabled (explicit rules only)' } else { Write-Output 'Inheritance: enabled' }
Write-Output 'Access rules:'
foreach ($rule in $acl.Access) {
    $origin = 'explicit'
    if ($rule.IsInherited) { $origin = 'inherited' }
    Write-Output ('  {0,-5} {1,-40} {2} [{3}; {4}]' -f $rule.AccessControlType, $rule.IdentityReference, $rule.FileSystemRights, $rule.InheritanceFlags, $origin)
}

Write-Output ''
Write-Output 'Top-level folders:'
foreach ($folder in @(Get-ChildItem -LiteralPath $ProfilePath -Directory -Force -ErrorAction SilentlyContinue)) {
    if ($folder.Attributes -band [IO.FileAttributes]::ReparsePoint) { continue }
    try {
        $folderAcl = Get-Acl -LiteralPath $folder.FullName
        $note = ''
        if ($folderAcl.AreAccessRulesProtected) { $note = ' (inheritance disabled)' }
        Write-Output ('  {0,-28} owner {1}{2}' -f $folder.Name, $folderAcl.Owner, $note)
    } catch {
        Write-Output ('  {0,-28} permissions cannot be read: access denied' -f $folder.Name)
    }
}
