<#
.SYNOPSIS
Requests Windows safe removal of the device that holds the selected USB or removable drive, and reports what blocks it if Windows refuses.
#>
[CmdletBinding()]
param([string]$DriveLetter = 'C:')

$ErrorActionPreference = 'Stop'
if ($DriveLetter -notmatch '^[A-Za-z]:$') { throw "Invalid drive letter '$DriveLetter'. Expected a letter and colon, e.g. E:." }
$DriveLetter = $DriveLetter.ToUpperInvariant()
if ($env:SystemDrive -ieq $DriveLetter) { throw "Drive $DriveLetter holds the running Windows and cannot be ejected." }

$logical = Get-CimInstance Win32_LogicalDisk -Filter "DeviceID='$DriveLetter'"
if (-not $logical) { throw "Drive $DriveLetter was not found." }
$partition = Get-CimAssociatedInstance -InputObject $logical -ResultClassName Win32_DiskPartition | Select-Object -First 1
$disk = $null
if ($partition) { $disk = Get-CimAssociatedInstance -InputObject $partition -ResultClassName Win32_DiskDrive | Select-Object -First 1 }
if (-not $disk) { throw "The disk behind drive $DriveLetter was not found." }
if ($disk.InterfaceType -ne 'USB' -and $disk.PNPDeviceID -notlike 'USBSTOR\*' -and $logical.DriveType -ne 2) {
    throw "Drive $DriveLetter ($($disk.Model), $($disk.InterfaceType)) is not a USB or removable drive."
}
Write-Output "Requesting safe removal of drive $DriveLetter on disk $($disk.Index): $($disk.Model)"

Add-Type -Namespace TechKit -Name CfgMgr -MemberDefinition @'
[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
public static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);
[DllImport("cfgmgr32.dll")]
public static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);
[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
public static extern int CM_Request_Device_EjectW(uint devInst, out int vetoType, System.Text.StringBuilder vetoName, int nameLength, int flags);
'@
$vetoTypes = 'Unknown', 'LegacyDevice', 'PendingClose', 'WindowsApp', 'WindowsService', 'OutstandingOpen', 'Device', 'Driver', 'IllegalDeviceRequest', 'InsufficientPower', 'NonDisableable', 'LegacyDriver', 'InsufficientRights', 'AlreadyRemoved'

[uint32]$diskNode = 0
$result = [TechKit.CfgMgr]::CM_Locate_DevNodeW([ref]$diskNode, [string]$disk.PNPDeviceID, 0)
if ($result -ne 0) { throw "The device $($disk.PNPDeviceID) was not found (CONFIGRET $result)." }
[uint32]$parentNode = 0
$nodes = @($diskNode)
# Like Safely Remove Hardware, eject the USB device that holds the disk first; the disk itself is the fallback.
if ([TechKit.CfgMgr]::CM_Get_Parent([ref]$parentNode, $diskNode, 0) -eq 0) { $nodes = @($parentNode, $diskNode) }

foreach ($node in $nodes) {
    [int]$veto = 0
    $vetoName = New-Object System.Text.StringBuilder 520
    $result = [TechKit.CfgMgr]::CM_Request_Device_EjectW($node, [ref]$veto, $vetoName, $vetoName.Capacity, 0)
    if ($result -eq 0 -and $veto -eq 0) {
        Write-Output "Windows accepted the safe-removal request. Drive $DriveLetter can now be unplugged."
        return
    }
    # 8 (IllegalDeviceRequest) means this device node cannot be ejected; any other veto is a real refusal.
    if ($veto -ne 0 -and $veto -ne 8) {
        $reason = 'Unknown'
        if ($veto -lt $vetoTypes.Count) { $reason = $vetoTypes[$veto] }
        throw "Windows refused to eject drive ${DriveLetter}: $reason $($vetoName.ToString()). Close open files, Explorer windows and programs using the drive, then try again."
    }
}
throw "Windows did not accept a safe-removal request for drive $DriveLetter (CONFIGRET $result). Use Safely Remove Hardware from the notification area."
