<#
.SYNOPSIS
Exports the current user's Internet Settings to a TechKit log folder, then turns off the manual proxy and removes the PAC (automatic configuration script) URL.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$path = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
Write-Output "User: $env:USERDOMAIN\$env:USERNAME"

$folder = Join-Path $env:LOCALAPPDATA 'TechKit\Logs\CommonRepairs'
New-Item -ItemType Directory -Path $folder -Force | Out-Null
$regFile = Join-Path $folder ((Get-Date -Format 'yyyyMMdd-HHmmss') + '-CurrentUserProxy.reg')
& reg.exe export 'HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings' $regFile /y | Out-Null
if ($LASTEXITCODE -ne 0) {
    Write-Output "reg export failed with exit code $LASTEXITCODE. Nothing was changed."
    exit $LASTEXITCODE
}
Write-Output "Exported the current settings to $regFile (restore with: reg import `"$regFile`")"

$settings = Get-ItemProperty -LiteralPath $path
if ($settings.ProxyEnable -eq 1) {
    Set-ItemProperty -LiteralPath $path -Name ProxyEnable -Value 0 -Type DWord
    Write-Output "Changed: manual proxy $($settings.ProxyServer) turned off (the address is kept)."
}
else { Write-Output 'Unchanged: the manual proxy was already off.' }
if ($settings.AutoConfigURL) {
    Remove-ItemProperty -LiteralPath $path -Name AutoConfigURL
    Write-Output "Changed: PAC URL $($settings.AutoConfigURL) removed."
}
else { Write-Output 'Unchanged: no PAC URL was set.' }

# The connection settings blob holds the same choice; byte 8 flags: 1 direct, 2 proxy, 4 PAC, 8 auto-detect.
$connections = Join-Path $path 'Connections'
$blob = (Get-ItemProperty -LiteralPath $connections -ErrorAction SilentlyContinue).DefaultConnectionSettings
if ($blob -and $blob.Length -gt 8 -and ($blob[8] -band 6)) {
    $blob[8] = ($blob[8] -band 8) -bor 1
    $blob[4] = [byte](($blob[4] + 1) % 256)
    Set-ItemProperty -LiteralPath $connections -Name DefaultConnectionSettings -Value $blob -Type Binary
    Write-Output 'Changed: the default connection settings no longer use a manual proxy or PAC URL.'
}

Add-Type -Namespace TechKit -Name WinInet -MemberDefinition '[DllImport("wininet.dll", SetLastError = true)] public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);'
[void][TechKit.WinInet]::InternetSetOption([IntPtr]::Zero, 39, [IntPtr]::Zero, 0)
[void][TechKit.WinInet]::InternetSetOption([IntPtr]::Zero, 37, [IntPtr]::Zero, 0)
Write-Output 'Applications that read the user proxy settings were told to reload them.'
