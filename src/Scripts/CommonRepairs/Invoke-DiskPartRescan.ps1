<#
.SYNOPSIS
Asks DiskPart to rescan for disks and volumes (rescan), through a diskpart script file.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$scriptFile = Join-Path ([IO.Path]::GetTempPath()) ('TechKit-DiskPart-' + [guid]::NewGuid().ToString('N') + '.txt')
try {
    Set-Content -LiteralPath $scriptFile -Value 'rescan' -Encoding ASCII
    Write-Output 'DiskPart: rescan'
    & (Join-Path $env:SystemRoot 'System32\diskpart.exe') /s $scriptFile | ForEach-Object {
        if ($_.Trim() -and $_ -notmatch '^\s*(Microsoft DiskPart version|Copyright \(C\)|On computer:)') { Write-Output $_.TrimEnd() }
    }
    $code = $LASTEXITCODE
} finally {
    Remove-Item -LiteralPath $scriptFile -Force -ErrorAction SilentlyContinue
}
if ($code -ne 0) { Write-Output "DiskPart failed with exit code $code."; exit $code }
Write-Output 'Rescan finished. New or changed disks and volumes are now visible to Windows.'
