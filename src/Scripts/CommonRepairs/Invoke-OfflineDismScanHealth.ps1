<#
.SYNOPSIS
Scans the component store of the selected offline Windows image for corruption with DISM /Image /Cleanup-Image /ScanHealth. The running Windows is refused.
#>
[CmdletBinding()]
param([string]$WindowsDrive = 'D:', [string]$BootDrive = '', [string]$WindowsFolder = 'Windows')

$ErrorActionPreference = 'Stop'
if ($WindowsDrive -notmatch '^[A-Za-z]:$') { throw "Invalid offline Windows drive '$WindowsDrive'. Expected a letter and colon, e.g. D:." }
$WindowsDrive = $WindowsDrive.ToUpperInvariant()
$WindowsFolder = ([string]$WindowsFolder).Trim().Trim('\')
if (-not $WindowsFolder) { $WindowsFolder = 'Windows' }
$windowsPath = "$WindowsDrive\$WindowsFolder"
if (-not (Test-Path -LiteralPath "$windowsPath\System32\config\SYSTEM")) {
    throw "No Windows installation was found at $windowsPath (System32\config\SYSTEM is missing). Check the offline Windows drive and folder."
}
$isRunningWindows = $windowsPath -ieq ([string]$env:SystemRoot).TrimEnd('\')
if ($isRunningWindows) { throw "$windowsPath is the running Windows. Use the Online Repairs DISM ScanHealth action for it." }
$operation = '/ScanHealth'

# DISM redraws a percentage bar with carriage returns; only the result lines are kept.
filter Format-ToolLine {
    foreach ($line in ("$_" -replace "`0", '') -split "`r") {
        if ($line.Trim() -and $line -notmatch '^\s*\[[= ]*\d+(\.\d+)?%[= ]*\]\s*$') { $line.TrimEnd() }
    }
}

$arguments = @("/Image:$WindowsDrive\")
# /WinDir is only needed when Windows is not in the default \Windows folder of the image.
if ($WindowsFolder -ne 'Windows') { $arguments += "/WinDir:$WindowsFolder" }
$arguments += '/Cleanup-Image', $operation
$dism = Join-Path $env:SystemRoot 'System32\dism.exe'
Write-Output "Running: dism $($arguments -join ' ')"
$ErrorActionPreference = 'Continue'
& $dism $arguments 2>&1 | Format-ToolLine
$code = $LASTEXITCODE
Write-Output "Details are in the technician Windows log $env:SystemRoot\Logs\DISM\dism.log."
if ($code -ne 0) { Write-Output "DISM finished with exit code $code."; exit $code }
