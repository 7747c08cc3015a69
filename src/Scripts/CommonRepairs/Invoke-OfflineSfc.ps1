<#
.SYNOPSIS
Runs SFC against the selected offline Windows installation (sfc /scannow /offbootdir /offwindir). The running Windows is refused.
#>
[CmdletBinding()]
param([string]$WindowsDrive = 'D:', [string]$BootDrive = '', [string]$WindowsFolder = 'Windows')

$ErrorActionPreference = 'Stop'
if ($WindowsDrive -notmatch '^[A-Za-z]:$') { throw "Invalid offline Windows drive '$WindowsDrive'. Expected a letter and colon, e.g. D:." }
$WindowsDrive = $WindowsDrive.ToUpperInvariant()
if ([string]::IsNullOrWhiteSpace($BootDrive)) { $BootDrive = $WindowsDrive }
if ($BootDrive -notmatch '^[A-Za-z]:$') { throw "Invalid boot drive '$BootDrive'. Expected a letter and colon, e.g. D:." }
$BootDrive = $BootDrive.ToUpperInvariant()
$WindowsFolder = ([string]$WindowsFolder).Trim().Trim('\')
if (-not $WindowsFolder) { $WindowsFolder = 'Windows' }
$windowsPath = "$WindowsDrive\$WindowsFolder"
if (-not (Test-Path -LiteralPath "$windowsPath\System32\config\SYSTEM")) {
    throw "No Windows installation was found at $windowsPath (System32\config\SYSTEM is missing). Check the offline Windows drive and folder."
}
$isRunningWindows = $windowsPath -ieq ([string]$env:SystemRoot).TrimEnd('\')
if ($isRunningWindows) { throw "$windowsPath is the running Windows. Use the Online Repairs SFC action for it." }

# sfc writes UTF-16 text: the NUL bytes are removed and the percentage redraws dropped.
filter Format-ToolLine {
    foreach ($line in ("$_" -replace "`0", '') -split "`r") {
        if ($line.Trim() -and $line -notmatch '\d+%\s*\S*\s*\S*\.?\s*$') { $line.TrimEnd() }
    }
}

$sfc = Join-Path $env:SystemRoot 'System32\sfc.exe'
Write-Output "Running: sfc /scannow /offbootdir=$BootDrive\ /offwindir=$windowsPath"
$ErrorActionPreference = 'Continue'
& $sfc /scannow "/offbootdir=$BootDrive\" "/offwindir=$windowsPath" 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
Write-Output "Details are in the technician Windows log $env:SystemRoot\Logs\CBS\CBS.log."
if ($code -ne 0) { Write-Output "sfc finished with exit code $code."; exit $code }
