<#
.SYNOPSIS
Checks reset, rollback, Windows.old and pending servicing artifacts of the selected offline Windows target. Changes nothing.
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

$root = "$WindowsDrive\"
Write-Output "Offline Windows: $windowsPath"
if ($isRunningWindows) { Write-Output 'Note: this is the running technician Windows.' }
$checks = @(
    @('Windows.old (previous installation)', (Join-Path $root 'Windows.old')),
    @('$SysReset (reset working folder)', (Join-Path $root '$SysReset')),
    @('$WINDOWS.~BT (upgrade/rollback staging)', (Join-Path $root '$WINDOWS.~BT')),
    @('$WINDOWS.~BT rollback folder', (Join-Path $root '$WINDOWS.~BT\Sources\Rollback')),
    @('$WINDOWS.~WS (upgrade media staging)', (Join-Path $root '$WINDOWS.~WS')),
    @('$WinREAgent (recovery servicing)', (Join-Path $root '$WinREAgent')),
    @('Panther (setup logs)', (Join-Path $windowsPath 'Panther')),
    @('WinSxS\pending.xml (pending servicing)', (Join-Path $windowsPath 'WinSxS\pending.xml')),
    @('WinSxS\pending.xml.bad (failed servicing)', (Join-Path $windowsPath 'WinSxS\pending.xml.bad')),
    @('WinSxS\reboot.xml (servicing reboot)', (Join-Path $windowsPath 'WinSxS\reboot.xml')),
    @('WinSxS\Temp\PendingRenames', (Join-Path $windowsPath 'WinSxS\Temp\PendingRenames')),
    @('WinSxS\Temp\PendingDeletes', (Join-Path $windowsPath 'WinSxS\Temp\PendingDeletes')),
    @('SoftwareDistribution\Download', (Join-Path $windowsPath 'SoftwareDistribution\Download')),
    @('System32\Recovery\ReAgent.xml (WinRE config)', (Join-Path $windowsPath 'System32\Recovery\ReAgent.xml'))
)
$present = @{}
foreach ($check in $checks) {
    $item = Get-Item -LiteralPath $check[1] -Force -ErrorAction SilentlyContinue
    if (-not $item) { Write-Output ('{0,-46} absent' -f $check[0]); continue }
    $present[$check[0]] = $true
    if ($item.PSIsContainer) {
        $count = @(Get-ChildItem -LiteralPath $item.FullName -Force -ErrorAction SilentlyContinue).Count
        Write-Output ('{0,-46} present, {1} item(s), last written {2:yyyy-MM-dd HH:mm}' -f $check[0], $count, $item.LastWriteTime)
    } else {
        Write-Output ('{0,-46} present, {1:N0} bytes, last written {2:yyyy-MM-dd HH:mm}' -f $check[0], $item.Length, $item.LastWriteTime)
    }
}
Write-Output ''
if ($present[$checks[0][0]]) { Write-Output 'A previous installation (Windows.old) is present; a rollback may still be possible.' }
if ($present[$checks[1][0]]) { Write-Output 'A reset was started on this drive ($SysReset); see the offline reset logs report.' }
if ($present[$checks[3][0]]) { Write-Output 'An upgrade rollback folder is present; an upgrade may have been rolled back.' }
if ($present[$checks[7][0]]) { Write-Output 'Servicing operations are pending (pending.xml); they run at the next boot of this installation.' }
if ($present[$checks[8][0]]) { Write-Output 'A failed servicing transaction (pending.xml.bad) is present.' }
