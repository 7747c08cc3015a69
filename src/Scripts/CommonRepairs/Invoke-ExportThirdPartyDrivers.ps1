<#
.SYNOPSIS
Exports every third-party driver package in the driver store to a TechKit log folder.
#>
[CmdletBinding()]
param()

$folder = Join-Path $env:LOCALAPPDATA ('TechKit\Logs\CommonRepairs\' + (Get-Date -Format 'yyyyMMdd-HHmmss') + "-Drivers-$env:COMPUTERNAME")
New-Item -ItemType Directory -Path $folder -Force -ErrorAction Stop | Out-Null
Write-Output "Exporting to $folder"

& pnputil.exe /export-driver * $folder | Where-Object { $_.Trim() }
if ($LASTEXITCODE -ne 0) {
    Write-Output "pnputil /export-driver failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
$packages = @(Get-ChildItem -LiteralPath $folder -Directory)
$bytes = (Get-ChildItem -LiteralPath $folder -Recurse -File | Measure-Object -Property Length -Sum).Sum
Write-Output ('Exported {0} driver package(s), {1:N1} MB, to {2}' -f $packages.Count, ($bytes / 1MB), $folder)
Write-Output 'Reinstall them later with: pnputil /add-driver "<folder>\*.inf" /subdirs /install'
