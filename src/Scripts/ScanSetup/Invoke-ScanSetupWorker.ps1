<#
.SYNOPSIS
Scan Setup worker. Runs one Operation (Preflight, Account, Share, Firewall, Verify, Remove) and
writes one JSON line: {"Succeeded":..,"Error":"..","Data":{..}}. Never deletes scanned documents.
#>
[CmdletBinding()]
param(
    [string]$Operation,
    [string]$PrinterIp = '',
    [string]$AccountName = '',
    [string]$Password = '',
    [bool]$ChangeExistingPassword,
    [string]$FolderPath = '',
    [string]$ShareName = '',
    [bool]$ChangePublicToPrivate,
    [bool]$RemoveShare,
    [bool]$RemoveAccount,
    [bool]$RemovePermissions,
    [bool]$RemoveEmptyFolder
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
# Language-neutral name of the built-in "File and Printer Sharing" rule group.
$FilePrinterSharingGroup = '@FirewallAPI.dll,-28502'

function Get-Account {
    Get-LocalUser -Name $AccountName -ErrorAction SilentlyContinue
}

function Get-AccountState {
    $user = Get-Account
    [pscustomobject]@{
        Exists = [bool]$user
        Enabled = [bool]($user -and $user.Enabled)
        PasswordNeverExpires = [bool]($user -and $null -eq $user.PasswordExpires)
    }
}

function Test-FolderModify {
    $user = Get-Account
    if (-not $user -or -not (Test-Path -LiteralPath $FolderPath -PathType Container)) { return $false }
    $modify = [System.Security.AccessControl.FileSystemRights]::Modify
    foreach ($rule in (Get-Acl -LiteralPath $FolderPath).GetAccessRules($true, $true, [System.Security.Principal.SecurityIdentifier])) {
        if ($rule.IdentityReference.Value -eq $user.SID.Value -and $rule.AccessControlType -eq 'Allow' -and
            ($rule.FileSystemRights -band $modify) -eq $modify) { return $true }
    }
    $false
}

function Get-ShareState {
    $share = Get-SmbShare -Name $ShareName -ErrorAction SilentlyContinue
    $change = $false
    if ($share) {
        $qualified = "$env:COMPUTERNAME\$AccountName"
        $change = [bool](Get-SmbShareAccess -Name $ShareName -ErrorAction SilentlyContinue | Where-Object {
            ($_.AccountName -eq $qualified -or $_.AccountName -eq $AccountName) -and
            $_.AccessControlType -eq 'Allow' -and "$($_.AccessRight)" -in 'Change', 'Full' })
    }
    [pscustomobject]@{
        Exists = [bool]$share
        Path = if ($share) { $share.Path } else { '' }
        PathMatches = [bool]($share -and $share.Path.TrimEnd('\') -eq $FolderPath.TrimEnd('\'))
        HasChangePermission = $change
        FolderHasModifyPermission = Test-FolderModify
    }
}

function ConvertTo-SubnetMask([int]$PrefixLength) {
    $bits = ('1' * $PrefixLength).PadRight(32, '0')
    (0..3 | ForEach-Object { [Convert]::ToInt32($bits.Substring($_ * 8, 8), 2) }) -join '.'
}

function Test-TcpPort([int]$Port) {
    $client = New-Object System.Net.Sockets.TcpClient
    try { $client.ConnectAsync($PrinterIp, $Port).Wait(1500) -and $client.Connected }
    catch { $false }
    finally { $client.Close() }
}

function Invoke-Preflight {
    $os = Get-CimInstance Win32_OperatingSystem
    # The machine-wide value names the native architecture even from an emulated process.
    $arch = (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Environment').PROCESSOR_ARCHITECTURE
    $configs = @(Get-NetIPConfiguration | Where-Object { $_.IPv4Address -and $_.NetAdapter.Status -eq 'Up' })
    $config = $null
    if ($PrinterIp) {
        $route = Find-NetRoute -RemoteIPAddress $PrinterIp -ErrorAction SilentlyContinue | Select-Object -First 1
        if ($route) { $config = $configs | Where-Object { $_.InterfaceIndex -eq $route.InterfaceIndex } | Select-Object -First 1 }
    }
    if (-not $config) { $config = $configs | Where-Object { $_.IPv4DefaultGateway } | Select-Object -First 1 }
    if (-not $config) { $config = $configs | Select-Object -First 1 }
    $ip = $null; $category = ''; $alias = ''; $adapter = ''
    if ($config) {
        $ip = @($config.IPv4Address)[0]
        $alias = $config.InterfaceAlias
        $adapter = "$alias ($($config.InterfaceDescription))"
        $connection = Get-NetConnectionProfile -InterfaceIndex $config.InterfaceIndex -ErrorAction SilentlyContinue | Select-Object -First 1
        if ($connection) { $category = "$($connection.NetworkCategory)" }
    }
    $ports = @()
    if ($PrinterIp) {
        $ports += [pscustomobject]@{ Name = 'Ping'; Succeeded = [bool](Test-Connection -ComputerName $PrinterIp -Count 1 -Quiet) }
        foreach ($port in @(@('HTTP', 80), @('HTTPS', 443), @('IPP', 631), @('RAW', 9100))) {
            $ports += [pscustomobject]@{ Name = "$($port[0]) $($port[1])"; Succeeded = [bool](Test-TcpPort $port[1]) }
        }
    }
    [pscustomobject]@{
        ComputerName = $env:COMPUTERNAME
        WindowsVersion = "$($os.Caption) $($os.Version)"
        Architecture = $arch
        IsArm64 = $arch -eq 'ARM64'
        IPv4Address = if ($ip) { $ip.IPAddress } else { '' }
        SubnetMask = if ($ip) { ConvertTo-SubnetMask $ip.PrefixLength } else { '' }
        DefaultGateway = if ($config -and $config.IPv4DefaultGateway) { @($config.IPv4DefaultGateway)[0].NextHop } else { '' }
        MacAddress = if ($config) { $config.NetAdapter.MacAddress } else { '' }
        NetworkCategory = $category
        ActiveAdapter = $adapter
        InspectState = [pscustomobject]@{
            Account = Get-AccountState
            Share = Get-ShareState
            FolderExists = Test-Path -LiteralPath $FolderPath -PathType Container
            FolderHasModifyPermission = Test-FolderModify
            NetworkCategory = $category
            NetworkInterfaceAlias = $alias
        }
        PortResults = $ports
    }
}

function Invoke-Account {
    $user = Get-Account
    $secure = $null
    if ($Password) { $secure = ConvertTo-SecureString $Password -AsPlainText -Force }
    if (-not $user) {
        if (-not $secure) { throw "Account '$AccountName' does not exist. Enter a password to create it." }
        New-LocalUser -Name $AccountName -Password $secure -PasswordNeverExpires -AccountNeverExpires `
            -Description 'TechKit scan-to-folder account' | Out-Null
        # S-1-5-32-545 is the built-in Users group, whatever its local name.
        Add-LocalGroupMember -SID 'S-1-5-32-545' -Member $AccountName
    }
    else {
        if ($ChangeExistingPassword) {
            if (-not $secure) { throw 'Enter the new password for the existing scanner account.' }
            Set-LocalUser -Name $AccountName -Password $secure
        }
        if (-not $user.Enabled) { Enable-LocalUser -Name $AccountName }
        Set-LocalUser -Name $AccountName -PasswordNeverExpires $true
    }
    Get-AccountState
}

function Invoke-Share {
    $user = Get-Account
    if (-not $user) { throw "Scanner account '$AccountName' does not exist. Run step 02 first." }
    $existing = Get-SmbShare -Name $ShareName -ErrorAction SilentlyContinue
    if ($existing -and $existing.Path.TrimEnd('\') -ne $FolderPath.TrimEnd('\')) {
        throw "Share '$ShareName' already exists for $($existing.Path). Choose another share name."
    }
    if (-not (Test-Path -LiteralPath $FolderPath -PathType Container)) { New-Item -ItemType Directory -Path $FolderPath | Out-Null }
    if (-not (Test-FolderModify)) {
        $output = & icacls.exe $FolderPath /grant "*$($user.SID.Value):(OI)(CI)M"
        if ($LASTEXITCODE -ne 0) { throw "Could not grant Modify on ${FolderPath}: $output" }
    }
    $qualified = "$env:COMPUTERNAME\$AccountName"
    if (-not $existing) {
        New-SmbShare -Name $ShareName -Path $FolderPath -ChangeAccess $qualified -Description 'TechKit scan-to-folder share' | Out-Null
    }
    elseif (-not (Get-ShareState).HasChangePermission) {
        Grant-SmbShareAccess -Name $ShareName -AccountName $qualified -AccessRight Change -Force | Out-Null
    }
    Get-ShareState
}

function Invoke-Firewall {
    if ($ChangePublicToPrivate) {
        Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' } |
            ForEach-Object { Set-NetConnectionProfile -InterfaceIndex $_.InterfaceIndex -NetworkCategory Private }
    }
    # The firewall enables the group for the Private profile only (2 = NET_FW_PROFILE2_PRIVATE),
    # splitting rules that Windows ships for Private and Public together, so SMB stays closed on
    # a Public network.
    (New-Object -ComObject HNetCfg.FwPolicy2).EnableRuleGroup(2, $FilePrinterSharingGroup, $true)
    $rules = @(Get-NetFirewallRule -Group $FilePrinterSharingGroup -ErrorAction SilentlyContinue |
        Where-Object { $_.Enabled -eq 'True' -and "$($_.Profile)" -match 'Private' })
    if ($rules.Count -eq 0) { throw 'No File and Printer Sharing firewall rule for the Private profile was found.' }
    $null
}

function Invoke-Verify {
    $exists = Test-Path -LiteralPath $FolderPath -PathType Container
    $test = 'Skipped: the folder does not exist'
    if ($exists) {
        $file = Join-Path $FolderPath ('TechKit-scan-test-' + [guid]::NewGuid().ToString('N') + '.txt')
        try {
            Set-Content -LiteralPath $file -Value 'TechKit scan folder test' -Encoding ASCII
            $read = Get-Content -LiteralPath $file -Raw
            $test = if ($read -like 'TechKit scan folder test*') { 'Written, read back and removed' } else { 'Written but read back differently' }
        }
        catch { $test = "Failed: $($_.Exception.Message)" }
        finally { Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue }
    }
    [pscustomobject]@{
        Account = Get-AccountState
        Share = Get-ShareState
        FolderExists = $exists
        FolderHasModifyPermission = Test-FolderModify
        TestFileResult = $test
    }
}

function Invoke-Remove {
    $actions = @()
    $user = Get-Account
    if ($RemoveShare -and (Get-SmbShare -Name $ShareName -ErrorAction SilentlyContinue)) {
        Remove-SmbShare -Name $ShareName -Force
        $actions += "Removed SMB share '$ShareName'"
    }
    if ($RemovePermissions -and $user -and (Test-Path -LiteralPath $FolderPath -PathType Container)) {
        $output = & icacls.exe $FolderPath /remove:g "*$($user.SID.Value)"
        if ($LASTEXITCODE -ne 0) { throw "Could not remove permissions from ${FolderPath}: $output" }
        $actions += "Removed NTFS permissions for $env:COMPUTERNAME\$AccountName from $FolderPath"
    }
    if ($RemoveAccount -and $user) {
        Remove-LocalUser -Name $AccountName
        $actions += "Removed local account '$AccountName'"
    }
    if ($RemoveEmptyFolder -and (Test-Path -LiteralPath $FolderPath -PathType Container)) {
        if (Get-ChildItem -LiteralPath $FolderPath -Force | Select-Object -First 1) {
            $actions += "Kept $FolderPath because it is not empty"
        }
        else {
            Remove-Item -LiteralPath $FolderPath
            $actions += "Removed empty folder $FolderPath"
        }
    }
    [pscustomobject]@{ Actions = $actions }
}

$result = [ordered]@{ Succeeded = $false; Error = ''; Data = $null }
try {
    $principal = New-Object Security.Principal.WindowsPrincipal ([Security.Principal.WindowsIdentity]::GetCurrent())
    if ($Operation -ne 'Preflight' -and -not $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
        throw 'Run TechKit as administrator for this step.'
    }
    $result.Data = switch ($Operation) {
        'Preflight' { Invoke-Preflight }
        'Account' { Invoke-Account }
        'Share' { Invoke-Share }
        'Firewall' { Invoke-Firewall }
        'Verify' { Invoke-Verify }
        'Remove' { Invoke-Remove }
        default { throw "Unknown scan setup operation '$Operation'." }
    }
    $result.Succeeded = $true
}
catch {
    $result.Error = $_.Exception.Message
}
# Non-ASCII characters are escaped, so the line reads the same in any console code page.
$json = [pscustomobject]$result | ConvertTo-Json -Depth 6 -Compress
[regex]::Replace($json, '[^\x00-\x7F]', { param($m) '\u{0:x4}' -f [int][char]$m.Value })
