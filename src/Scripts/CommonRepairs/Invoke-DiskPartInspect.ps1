<#
.SYNOPSIS
Shows DiskPart's disk list, volume list, partitions of a disk, or detail of a disk or volume, through a read-only diskpart script file.
#>
[CmdletBinding()]
param([string]$Mode = 'ListDisks', [string]$Number = '')

$ErrorActionPreference = 'Stop'
$Number = ([string]$Number).Trim()
$needsNumber = @('ListPartitions', 'DetailDisk', 'DetailVolume') -contains $Mode
if ($needsNumber -and $Number -notmatch '^\d{1,3}$') { throw "Mode $Mode needs a disk or volume number, not '$Number'." }
# Only list, select and detail commands are ever written, so the script cannot change anything.
switch ($Mode) {
    'ListDisks' { $commands = @('list disk') }
    'ListVolumes' { $commands = @('list volume') }
    'ListPartitions' { $commands = @("select disk $Number", 'list partition') }
    'DetailDisk' { $commands = @("select disk $Number", 'detail disk') }
    'DetailVolume' { $commands = @("select volume $Number", 'detail volume') }
    default { throw "Unknown DiskPart mode '$Mode'. Expected ListDisks, ListVolumes, ListPartitions, DetailDisk or DetailVolume." }
}

$scriptFile = Join-Path ([IO.Path]::GetTempPath()) ('TechKit-DiskPart-' + [guid]::NewGuid().ToString('N') + '.txt')
try {
    Set-Content -LiteralPath $scriptFile -Value $commands -Encoding ASCII
    Write-Output "DiskPart: $($commands -join '; ')"
    & (Join-Path $env:SystemRoot 'System32\diskpart.exe') /s $scriptFile | ForEach-Object {
        # The version banner and blank lines are dropped.
        if ($_.Trim() -and $_ -notmatch '^\s*(Microsoft DiskPart version|Copyright \(C\)|On computer:)') { Write-Output $_.TrimEnd() }
    }
    $code = $LASTEXITCODE
} finally {
    Remove-Item -LiteralPath $scriptFile -Force -ErrorAction SilentlyContinue
}
if ($code -ne 0) { Write-Output "DiskPart failed with exit code $code."; exit $code }
