<#
.SYNOPSIS
Reports the WinHTTP, current-user, policy and environment proxy settings. Changes nothing.
#>
[CmdletBinding()]
param()

Write-Output '--- WinHTTP (machine) proxy ---'
& netsh.exe winhttp show proxy | Where-Object { $_.Trim() }

$names = 'ProxyEnable', 'ProxyServer', 'ProxyOverride', 'AutoConfigURL', 'AutoDetect', 'ProxySettingsPerUser'
$keys = [ordered]@{
    'Current user' = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
    'User policy' = 'HKCU:\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings'
    'Machine policy' = 'HKLM:\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings'
    'Machine' = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
}
foreach ($entry in $keys.GetEnumerator()) {
    Write-Output "--- $($entry.Key) proxy settings ($($entry.Value)) ---"
    $values = Get-ItemProperty -LiteralPath $entry.Value -ErrorAction SilentlyContinue
    $found = $false
    foreach ($name in $names) {
        if ($values -and $null -ne $values.$name) {
            Write-Output ('{0,-21} {1}' -f $name, $values.$name)
            $found = $true
        }
    }
    if (-not $found) { Write-Output '(no proxy values set)' }
}

Write-Output '--- Environment variables ---'
$found = $false
foreach ($name in 'HTTP_PROXY', 'HTTPS_PROXY', 'ALL_PROXY', 'NO_PROXY') {
    foreach ($scope in 'Process', 'User', 'Machine') {
        $value = [Environment]::GetEnvironmentVariable($name, $scope)
        if ($value) {
            Write-Output ('{0,-12} {1,-8} {2}' -f $name, $scope, $value)
            $found = $true
        }
    }
}
if (-not $found) { Write-Output '(no proxy environment variables set)' }
