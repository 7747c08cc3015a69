<#
.SYNOPSIS
Clears the ARP cache, the IPv6 neighbor cache and the DNS resolver cache without resetting the network stack.
#>
[CmdletBinding()]
param()

$steps = @(
    @{ Text = 'ARP cache'; Tool = 'netsh.exe'; Arguments = @('interface', 'ip', 'delete', 'arpcache') },
    @{ Text = 'IPv6 neighbor cache'; Tool = 'netsh.exe'; Arguments = @('interface', 'ipv6', 'delete', 'neighbors') },
    @{ Text = 'DNS resolver cache'; Tool = 'ipconfig.exe'; Arguments = @('/flushdns') }
)
$failed = 0
foreach ($step in $steps) {
    $arguments = $step.Arguments
    & $step.Tool @arguments | Where-Object { $_.Trim() }
    if ($LASTEXITCODE -ne 0) {
        Write-Output "Could not clear the $($step.Text) (exit code $LASTEXITCODE)."
        $failed++
    }
    else {
        Write-Output "Changed: the $($step.Text) was cleared."
    }
}
if ($failed -gt 0) { exit 1 }
