<#
.SYNOPSIS
Lists this TechKit copy's launcher tools, app shortcuts and folders (techkit-tools.json), its Common Repairs actions and scripts, and its Evidence scripts. Changes nothing.
#>
[CmdletBinding()]
param(
    [string]$AppRoot = '',
    [object[]]$EmbeddedScriptNames = @(),
    [object[]]$EmbeddedEvidenceScriptNames = @(),
    [object[]]$RegisteredActions = @()
)

$ErrorActionPreference = 'Stop'
if ([string]::IsNullOrWhiteSpace($AppRoot) -or -not (Test-Path -LiteralPath $AppRoot -PathType Container)) { throw "The TechKit folder '$AppRoot' was not found." }
$AppRoot = $AppRoot.TrimEnd('\', '/')
$menuPath = Join-Path $AppRoot 'techkit-tools.json'
# LauncherItemKind in declaration order, for a menu that stores the kind as a number.
$kindNames = 'Group', 'Tool', 'WindowsApp', 'Folder', 'BuiltIn'
$entries = New-Object System.Collections.ArrayList

function Get-PathNote([string]$Path) {
    if ([string]::IsNullOrWhiteSpace($Path)) { return '' }
    $p = [Environment]::ExpandEnvironmentVariables($Path.Trim().Trim('"'))
    # URLs, shell: and ms-settings: links and bare command names are not checked on disk.
    if ($p -match '^[A-Za-z][A-Za-z0-9+.-]+:' -or ($p -notmatch '[\\/]' -and -not [IO.Path]::IsPathRooted($p))) { return '' }
    if (-not [IO.Path]::IsPathRooted($p)) { $p = Join-Path $AppRoot $p }
    if (Test-Path -LiteralPath $p) { return '' }
    return ' [not found]'
}

function Add-Items($Items, [string]$Location) {
    foreach ($item in @($Items | Where-Object { $_ } | Sort-Object @{ Expression = { [int]$_.SortOrder } }, Title)) {
        $kind = [string]$item.Kind
        if ($kind -match '^\d+$' -and [int]$kind -lt $kindNames.Count) { $kind = $kindNames[[int]$kind] }
        [void]$entries.Add((New-Object PSObject -Property @{ Kind = $kind; Location = $Location; Item = $item }))
        $inner = [string]$item.Title
        if ($Location) { $inner = "$Location > $inner" }
        if ($item.Children) { Add-Items $item.Children $inner }
    }
}

Write-Output 'TechKit catalog report'
Write-Output "Copy: $AppRoot"
Write-Output "Menu: $menuPath"
$menuProblem = $null
if (-not (Test-Path -LiteralPath $menuPath)) {
    Write-Output 'This copy has no techkit-tools.json; no launcher entries to list.'
} else {
    try {
        $menu = Get-Content -LiteralPath $menuPath -Raw -Encoding UTF8 | ConvertFrom-Json
        # The tree is a list of items, or one item, or an object that holds the list.
        if ($menu -is [array] -or $menu.PSObject.Properties['Title']) { $roots = $menu }
        else { $roots = @($menu.PSObject.Properties | Where-Object { $_.Value -is [array] } | Select-Object -First 1 | ForEach-Object { $_.Value }) }
        Add-Items $roots ''
    } catch {
        $menuProblem = $_.Exception.Message
        Write-Output "techkit-tools.json could not be read: $menuProblem"
    }
}

$sections = @(
    @('Launcher tools', @('Tool', 'BuiltIn')),
    @('App shortcuts', @('WindowsApp')),
    @('Folders', @('Group', 'Folder'))
)
foreach ($section in $sections) {
    $list = @($entries | Where-Object { $section[1] -contains $_.Kind })
    Write-Output ''
    Write-Output "$($section[0]) ($($list.Count)):"
    foreach ($entry in $list) {
        $item = $entry.Item
        $name = [string]$item.Title
        if ($entry.Location) { $name = "$($entry.Location) > $name" }
        $target = [string]$item.Path
        if ($target -and $item.Arguments) { $target = "$target $($item.Arguments)" }
        if (-not $target) { $target = [string]$item.Website }
        $flags = @()
        if ($entry.Kind -eq 'Group') { $flags += 'group' }
        if ($entry.Kind -eq 'BuiltIn') { $flags += 'built-in' }
        if ($item.Children) { $flags += "$(@($item.Children).Count) item(s)" }
        if ($item.RunAsAdministrator) { $flags += 'admin' }
        if ($item.IsHidden) { $flags += 'hidden' }
        if ($null -ne $item.ResponseShortcut) { $flags += "Response shortcut $($item.ResponseShortcut)" }
        $line = "  $name"
        if ($target) { $line += " | $target" }
        if ($flags.Count -gt 0) { $line += " [$($flags -join ', ')]" }
        Write-Output ($line + (Get-PathNote ([string]$item.Path)))
    }
}

$embedded = @($EmbeddedScriptNames | ForEach-Object { [string]$_ })
$used = @{}
Write-Output ''
Write-Output "Common Repairs actions ($($RegisteredActions.Count)) and embedded scripts ($($embedded.Count)):"
$group = $null
foreach ($action in $RegisteredActions) {
    if ($action.Group -ne $group) { $group = $action.Group; Write-Output "  ${group}:" }
    $used[[string]$action.ScriptName] = $true
    $admin = 'standard'
    if ($action.RequiresAdministrator) { $admin = 'admin' }
    $missing = ''
    if ($embedded -notcontains $action.ScriptName) { $missing = ' [script not embedded]' }
    Write-Output ("    {0} -> {1} [{2}; {3}; {4}; confirmation: {5}]{6}" -f $action.Title, $action.ScriptName, $action.TargetKind, $admin, $action.Risk, $action.ConfirmationType, $missing)
}
$unused = @($embedded | Where-Object { -not $used.ContainsKey($_) })
if ($unused.Count -gt 0) { Write-Output "  Embedded scripts used by no action: $($unused -join ', ')" }
$readOnly = @($RegisteredActions | Where-Object { $_.IsReadOnly }).Count
Write-Output "  $readOnly read-only report(s), $($RegisteredActions.Count - $readOnly) action(s) that change the system."

Write-Output ''
Write-Output "Evidence scripts ($(@($EmbeddedEvidenceScriptNames).Count)):"
foreach ($name in $EmbeddedEvidenceScriptNames) { Write-Output "  $name" }

Write-Output ''
Write-Output 'Folders of this copy:'
foreach ($folder in @(Get-ChildItem -LiteralPath $AppRoot -Directory -Force -ErrorAction SilentlyContinue | Sort-Object Name)) {
    Write-Output ('  {0,-24} {1} item(s)' -f $folder.Name, @(Get-ChildItem -LiteralPath $folder.FullName -Force -ErrorAction SilentlyContinue).Count)
}
if ($menuProblem) { exit 1 }
