<#
.SYNOPSIS
Finds Windows installations on the mounted drives and marks the running technician Windows and the selected offline Windows target. Changes nothing.
#>
[CmdletBinding()]
param([string]$WindowsDrive = 'D:', [string]$BootDrive = '', [string]$WindowsFolder = 'Windows')

$ErrorActionPreference = 'Stop'
if ($WindowsDrive -notmatch '^[A-Za-z]:$') { throw "Invalid offline Windows drive '$WindowsDrive'. Expected a letter and colon, e.g. D:." }
$WindowsFolder = ([string]$WindowsFolder).Trim().Trim('\')
if (-not $WindowsFolder) { $WindowsFolder = 'Windows' }
$selected = "$($WindowsDrive.ToUpperInvariant())\$WindowsFolder"
$running = ([string]$env:SystemRoot).TrimEnd('\')

$pe = Test-Path -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control\MiniNT'
$kind = 'Windows'
if ($pe) { $kind = 'Windows PE' }
Write-Output "Running technician OS: $kind at $running (version $([Environment]::OSVersion.Version))"
Write-Output ''
Write-Output 'Windows installations found on ready fixed and removable drives:'

$found = 0
$selectedFound = $false
foreach ($drive in [IO.DriveInfo]::GetDrives()) {
    if (-not $drive.IsReady -or ($drive.DriveType -ne 'Fixed' -and $drive.DriveType -ne 'Removable')) { continue }
    foreach ($folder in @(Get-ChildItem -LiteralPath $drive.RootDirectory.FullName -Directory -Force -ErrorAction SilentlyContinue)) {
        $hive = Join-Path $folder.FullName 'System32\config\SOFTWARE'
        if (-not (Test-Path -LiteralPath $hive)) { continue }
        $found++
        $path = $folder.FullName.TrimEnd('\')
        $version = 'unknown'
        $kernel = Get-Item -LiteralPath (Join-Path $path 'System32\ntoskrnl.exe') -ErrorAction SilentlyContinue
        if ($kernel -and $kernel.VersionInfo.ProductVersion) { $version = $kernel.VersionInfo.ProductVersion }
        $marks = @()
        if ($path -ieq $running) { $marks += 'RUNNING technician OS' }
        if ($path -ieq $selected) { $marks += 'SELECTED offline target'; $selectedFound = $true }
        if ($marks.Count -eq 0) { $marks += 'offline' }
        Write-Output ('  {0,-24} version {1,-18} last used {2:yyyy-MM-dd HH:mm}  [{3}]' -f $path, $version, (Get-Item -LiteralPath $hive -Force).LastWriteTime, ($marks -join ', '))
    }
    if (Test-Path -LiteralPath (Join-Path $drive.RootDirectory.FullName 'Windows.old\Windows\System32\config\SOFTWARE')) {
        Write-Output "  $($drive.Name)Windows.old\Windows is a previous installation kept for rollback."
    }
}
if ($found -eq 0) { throw 'No Windows installation was found on the ready fixed and removable drives.' }
Write-Output ''
if (-not $selectedFound) {
    Write-Output "The selected offline target $selected is not a Windows installation. Pick one of the folders listed above."
} elseif ($selected -ieq $running) {
    Write-Output "The selected target $selected is the running technician OS, not an offline installation."
} else {
    Write-Output "The selected target $selected is an offline installation; it is not the running technician OS."
}
