<#
.SYNOPSIS
Lists the third-party driver packages in the driver store and flags possible older duplicates of the same driver. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$drivers = @(Get-WindowsDriver -Online | ForEach-Object {
    $version = $null
    [void][version]::TryParse([string]$_.Version, [ref]$version)
    [pscustomobject]@{
        Published = $_.Driver
        Original = Split-Path -Leaf $_.OriginalFileName
        Provider = $_.ProviderName
        Class = $_.ClassName
        Version = $_.Version
        ParsedVersion = $version
        Date = if ($_.Date -is [datetime]) { $_.Date.ToString('yyyy-MM-dd') } else { [string]$_.Date }
    }
})
if ($drivers.Count -eq 0) {
    Write-Output 'No third-party driver packages are in the driver store.'
    exit 0
}

$older = @{}
foreach ($group in ($drivers | Group-Object Original, Provider | Where-Object { $_.Count -gt 1 })) {
    $newest = $group.Group | Sort-Object ParsedVersion, Date -Descending | Select-Object -First 1
    foreach ($driver in $group.Group) {
        if ($driver.Published -ne $newest.Published) { $older[$driver.Published] = $newest.Published }
    }
}

Write-Output "$($drivers.Count) third-party driver package(s):"
foreach ($driver in ($drivers | Sort-Object Class, Original, ParsedVersion)) {
    $note = if ($older.ContainsKey($driver.Published)) { "  <- possible older duplicate of $($older[$driver.Published])" } else { '' }
    Write-Output ('{0,-12} {1,-28} {2,-24} {3,-18} {4,-16} {5}{6}' -f $driver.Published, $driver.Original, $driver.Provider, $driver.Class, $driver.Version, $driver.Date, $note)
}
Write-Output "$($older.Count) package(s) look like older duplicates. Check that a device does not still use one before removing it (pnputil /delete-driver oemNN.inf)."
