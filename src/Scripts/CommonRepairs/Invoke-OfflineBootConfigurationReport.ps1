<#
.SYNOPSIS
Maps disks, partitions, BCD store candidates and their boot loader entries for the selected offline Windows target, without repairing anything.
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

Write-Output "Offline Windows: $windowsPath, boot drive $BootDrive"
if ($isRunningWindows) { Write-Output 'Note: this is the running technician Windows.' }
$firmware = $env:firmware_type
if (-not $firmware) { $firmware = 'unknown' }
Write-Output "Technician firmware mode: $firmware"
Write-Output ''

$partitions = @(Get-Partition | Sort-Object DiskNumber, PartitionNumber)
$stores = @()
foreach ($disk in @(Get-Disk | Sort-Object Number)) {
    Write-Output ('Disk {0}: {1}, {2}, {3:N1} GB, {4}, {5}' -f $disk.Number, $disk.FriendlyName, $disk.PartitionStyle, ($disk.Size / 1GB), $disk.BusType, $disk.OperationalStatus)
    foreach ($p in @($partitions | Where-Object { $_.DiskNumber -eq $disk.Number })) {
        $letter = ''
        if ([int][char]$p.DriveLetter -gt 0) { $letter = "$($p.DriveLetter):".ToUpperInvariant() }
        $flags = @()
        if ($p.IsActive) { $flags += 'active' }
        if ($p.IsSystem) { $flags += 'technician system' }
        if ($p.IsBoot) { $flags += 'technician boot' }
        if ($letter -and $letter -eq $WindowsDrive) { $flags += 'SELECTED Windows' }
        if ($letter -and $letter -eq $BootDrive -and $BootDrive -ne $WindowsDrive) { $flags += 'SELECTED boot drive' }
        $shown = $letter
        if (-not $shown) { $shown = '-' }
        Write-Output ('  Partition {0,-2} {1,-3} {2,-10} {3,9:N2} GB  {4}' -f $p.PartitionNumber, $shown, $p.Type, ($p.Size / 1GB), ($flags -join ', '))
        # A partition without a letter is reached through its volume path; no letter is assigned.
        $base = $null
        if ($letter) { $base = "$letter\" } else { $base = @($p.AccessPaths | Where-Object { $_ -like '\\?\Volume*' }) | Select-Object -First 1 }
        if (-not $base) { continue }
        foreach ($relative in 'EFI\Microsoft\Boot\BCD', 'Boot\BCD') {
            $candidate = $base.TrimEnd('\') + '\' + $relative
            if ([IO.File]::Exists($candidate)) { $stores += New-Object PSObject -Property @{ Path = $candidate; Where = "disk $($p.DiskNumber) partition $($p.PartitionNumber)" } }
        }
    }
}

Write-Output ''
Write-Output "BCD store candidates: $($stores.Count)"
$bcdedit = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
$pointing = 0
$ErrorActionPreference = 'Continue'
foreach ($store in $stores) {
    Write-Output ''
    Write-Output "BCD store $($store.Path) ($($store.Where)):"
    foreach ($line in @(& $bcdedit /store $store.Path /enum)) {
        if ($line -match ('^osdevice\s+partition=' + [regex]::Escape($WindowsDrive) + '\s*$')) { $pointing++ }
        Write-Output "  $line"
    }
    if ($LASTEXITCODE -ne 0) { Write-Output "  bcdedit could not read this store (exit code $LASTEXITCODE)." }
}
Write-Output ''
if ($stores.Count -eq 0) { Write-Output 'No BCD store was found on any partition.' }
Write-Output "Boot loader entries whose OS device is ${WindowsDrive}: $pointing"
Write-Output 'Nothing was changed.'
