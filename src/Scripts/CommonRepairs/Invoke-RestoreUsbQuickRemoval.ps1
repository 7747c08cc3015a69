<#
.SYNOPSIS
Sets the selected USB drive back to surprise removal (Quick Removal), which disables cached writes. Restarts the drive to apply it.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:', [string]$TechKitDrive = '')

$ErrorActionPreference = 'Stop'
# Classpnp reads UserRemovalPolicy when the disk starts: 2 = orderly removal (Better Performance), 3 = surprise removal (Quick Removal).
$policyValue = 3
$policyName = 'Quick Removal'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. E:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()
if ($env:SystemDrive -ieq $DriveLetter) { throw "Drive $DriveLetter holds the running Windows; its removal policy is not changed." }

function Get-BackingDisk([string]$Letter) {
    $logical = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='$Letter'"
    if (-not $logical) { return $null }
    $partition = Get-CimAssociatedInstance -InputObject $logical -ResultClassName Win32_DiskPartition | Select-Object -First 1
    if (-not $partition) { return $null }
    return Get-CimAssociatedInstance -InputObject $partition -ResultClassName Win32_DiskDrive | Select-Object -First 1
}

$disk = Get-BackingDisk $DriveLetter
if (-not $disk) { throw "Drive $DriveLetter was not found on a local disk." }
$busType = [string](Get-Disk -Number $disk.Index).BusType
if ($busType -ne 'USB') { throw "Drive $DriveLetter is on disk $($disk.Index) ($($disk.Model)) with bus type $busType, not USB. Nothing changed." }
Write-Output "Drive $DriveLetter is on USB disk $($disk.Index): $($disk.Model)"

$key = "HKLM:\SYSTEM\CurrentControlSet\Enum\$($disk.PNPDeviceID)\Device Parameters\Classpnp"
if (-not (Test-Path -LiteralPath $key)) { New-Item -Path $key -Force | Out-Null }
$old = (Get-ItemProperty -LiteralPath $key -Name 'UserRemovalPolicy' -ErrorAction SilentlyContinue).UserRemovalPolicy
New-ItemProperty -LiteralPath $key -Name 'UserRemovalPolicy' -PropertyType DWord -Value $policyValue -Force | Out-Null
if ($null -eq $old) { $old = 'not set' }
Write-Output "Changed: removal policy set to $policyName (UserRemovalPolicy $old -> $policyValue) for $($disk.PNPDeviceID)."

$techKitDisk = $null
if ($TechKitDrive -match '^([A-Za-z]:)') { $techKitDisk = Get-BackingDisk $Matches[1].ToUpperInvariant() }
if ($techKitDisk -and $techKitDisk.Index -eq $disk.Index) {
    Write-Output 'TechKit runs from this disk, so the drive was not restarted. The policy applies after the drive is safely removed and reconnected, or after Windows restarts.'
} else {
    Write-Output 'Restarting the drive to apply the policy...'
    $restarted = $false
    try {
        Disable-PnpDevice -InstanceId $disk.PNPDeviceID -Confirm:$false
        $restarted = $true
    } catch {
        Write-Output "The drive could not be restarted now: $($_.Exception.Message)"
        Write-Output 'The policy applies after the drive is safely removed and reconnected, or after Windows restarts.'
    } finally {
        if ($restarted) { Enable-PnpDevice -InstanceId $disk.PNPDeviceID -Confirm:$false }
    }
    if ($restarted) {
        for ($i = 0; $i -lt 15 -and -not (Test-Path -LiteralPath "$DriveLetter\"); $i++) { Start-Sleep -Seconds 1 }
        if (Test-Path -LiteralPath "$DriveLetter\") { Write-Output "Drive $DriveLetter is back online with the new policy." }
        else { Write-Output "The drive was restarted but $DriveLetter is not back yet; check Disk Management or reconnect it." }
    }
}
