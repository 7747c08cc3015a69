<#
.SYNOPSIS
Releases and renews the IPv4 DHCP lease of every connected DHCP-enabled network adapter.
#>
[CmdletBinding()]
param()

$adapters = @(Get-NetIPInterface -AddressFamily IPv4 -Dhcp Enabled -ConnectionState Connected -ErrorAction Stop |
    Where-Object { $_.InterfaceAlias -notlike 'Loopback*' })
if ($adapters.Count -eq 0) {
    Write-Output 'No connected adapter uses DHCP. Nothing was changed.'
    exit 0
}

$failed = 0
foreach ($adapter in $adapters) {
    $alias = $adapter.InterfaceAlias
    Write-Output "Adapter: $alias"
    $ok = $true
    foreach ($verb in '/release', '/renew') {
        & ipconfig.exe $verb $alias | Where-Object { $_.Trim() }
        if ($LASTEXITCODE -ne 0) {
            Write-Output "ipconfig $verb failed for '$alias' with exit code $LASTEXITCODE."
            $failed++
            $ok = $false
            break
        }
    }
    if (-not $ok) { continue }
    $address = Get-NetIPAddress -InterfaceIndex $adapter.InterfaceIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue |
        Select-Object -First 1
    if ($address) { Write-Output "Changed: '$alias' renewed its lease; IPv4 address is now $($address.IPAddress)." }
}

if ($failed -gt 0) {
    Write-Output "$failed adapter(s) could not renew a lease."
    exit 1
}
