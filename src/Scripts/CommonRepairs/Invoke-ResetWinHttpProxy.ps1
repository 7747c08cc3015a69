<#
.SYNOPSIS
Exports the machine WinHTTP proxy setting to a TechKit log folder, then resets WinHTTP to direct access.
#>
[CmdletBinding()]
param()

$folder = Join-Path $env:LOCALAPPDATA 'TechKit\Logs\CommonRepairs'
New-Item -ItemType Directory -Path $folder -Force -ErrorAction Stop | Out-Null
$stamp = Get-Date -Format 'yyyyMMdd-HHmmss'

$before = @(& netsh.exe winhttp show proxy)
if ($LASTEXITCODE -ne 0) {
    $before
    Write-Output "netsh winhttp show proxy failed with exit code $LASTEXITCODE. Nothing was changed."
    exit $LASTEXITCODE
}
Write-Output 'Before:'
$before | Where-Object { $_.Trim() }
$textFile = Join-Path $folder "$stamp-WinHttpProxy.txt"
$before | Set-Content -LiteralPath $textFile -Encoding UTF8 -ErrorAction Stop
Write-Output "Exported the current setting to $textFile"

$key = 'HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections'
if (Test-Path -LiteralPath "Registry::$key") {
    $regFile = Join-Path $folder "$stamp-WinHttpProxy.reg"
    & reg.exe export $key $regFile /y | Out-Null
    if ($LASTEXITCODE -ne 0) {
        Write-Output "reg export failed with exit code $LASTEXITCODE. Nothing was changed."
        exit $LASTEXITCODE
    }
    Write-Output "Exported $key to $regFile (restore with: reg import `"$regFile`")"
}

& netsh.exe winhttp reset proxy | Where-Object { $_.Trim() }
if ($LASTEXITCODE -ne 0) {
    Write-Output "netsh winhttp reset proxy failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Changed: the WinHTTP proxy was reset to direct access.'
