<#
.SYNOPSIS
Checks whether the running technician environment uses the selected offline target drive for paging, temp, mounted images or storage features (BitLocker, shadow copies, Storage Spaces). Changes nothing.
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

$target = $WindowsDrive
function Test-OnTarget([string]$Path) { return ($Path -and $Path.Length -ge 2 -and $Path.Substring(0, 2) -ieq $target) }
# A hashtable, so the function can count into the caller's scope.
$found = @{ N = 0 }
function Report([string]$Check, [bool]$Used, [string]$Detail) {
    $state = 'not in use'
    if ($Used) { $state = 'IN USE'; $found.N++ }
    Write-Output ('{0,-22} {1,-11} {2}' -f $Check, $state, $Detail)
}

Write-Output "Offline target: $windowsPath (drive $target)"
Write-Output "Technician Windows: $env:SystemRoot"
Write-Output ''
Report 'Running Windows' $isRunningWindows "SystemRoot is $env:SystemRoot"

$pagefiles = @(Get-CimInstance Win32_PageFileUsage -ErrorAction SilentlyContinue | ForEach-Object { $_.Name })
$pageText = $pagefiles -join ', '
if (-not $pageText) { $pageText = 'none' }
Report 'Paging file' (@($pagefiles | Where-Object { Test-OnTarget $_ }).Count -gt 0) "active: $pageText"

$temps = @($env:TEMP, $env:TMP, [IO.Path]::GetTempPath()) | Where-Object { $_ } | Select-Object -Unique
Report 'Temp folders' (@($temps | Where-Object { Test-OnTarget $_ }).Count -gt 0) ($temps -join ', ')

try {
    $mounted = @(Get-WindowsImage -Mounted)
    $onTarget = @($mounted | Where-Object { (Test-OnTarget $_.Path) -or (Test-OnTarget $_.ImagePath) })
    Report 'Mounted WIM images' ($onTarget.Count -gt 0) ("$($mounted.Count) mounted" + (($onTarget | ForEach-Object { "; $($_.ImagePath) at $($_.Path)" }) -join ''))
} catch { Report 'Mounted WIM images' $false "could not be checked: $($_.Exception.Message)" }

try {
    $virtual = @(Get-Disk | Where-Object { [string]$_.BusType -eq 'File Backed Virtual' } | ForEach-Object { Get-DiskImage -DevicePath "\\.\PHYSICALDRIVE$($_.Number)" -ErrorAction SilentlyContinue })
    $onTarget = @($virtual | Where-Object { Test-OnTarget $_.ImagePath })
    Report 'Attached virtual disks' ($onTarget.Count -gt 0) ("$($virtual.Count) attached" + (($onTarget | ForEach-Object { "; $($_.ImagePath)" }) -join ''))
} catch { Report 'Attached virtual disks' $false "could not be checked: $($_.Exception.Message)" }

try {
    $bitlocker = Get-BitLockerVolume -MountPoint $target
    Report 'BitLocker' ([string]$bitlocker.VolumeStatus -match 'Progress') "$($bitlocker.VolumeStatus), protection $($bitlocker.ProtectionStatus), $($bitlocker.LockStatus)"
} catch { Report 'BitLocker' $false "could not be checked: $($_.Exception.Message)" }

$volume = Get-CimInstance Win32_Volume -Filter "DriveLetter='$target'" -ErrorAction SilentlyContinue
$shadows = @()
if ($volume) { $shadows = @(Get-CimInstance Win32_ShadowCopy -ErrorAction SilentlyContinue | Where-Object { $_.VolumeName -eq $volume.DeviceID }) }
Report 'Shadow copies' ($shadows.Count -gt 0) "$($shadows.Count) shadow copies of $target"

try {
    $disk = Get-Partition -DriveLetter $target.Substring(0, 1) | Get-Disk
    Report 'Storage Spaces' ([string]$disk.BusType -eq 'Spaces') "disk $($disk.Number) $($disk.FriendlyName), bus $($disk.BusType), $($disk.OperationalStatus)"
} catch { Report 'Storage Spaces' $false "could not be checked: $($_.Exception.Message)" }

Write-Output ''
if ($found.N -gt 0) {
    Write-Output "The technician environment is using $target in $($found.N) way(s). Release these before offline repairs of $windowsPath."
} else {
    Write-Output "The technician environment does not appear to use $target."
}
