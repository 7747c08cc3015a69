<#
.SYNOPSIS
Installs the Microsoft Visual C++ 2015-2022 runtime (x64) from CachedInstaller, with Microsoft's
progress window, downloading Microsoft's vc_redist.x64.exe to that path first when it is absent (to
TEMP when that path cannot be written).
#>
[CmdletBinding()]
param([Parameter(Mandatory = $true)][string]$CachedInstaller)

$ErrorActionPreference = 'Stop'
$downloadUrl = 'https://aka.ms/vs/17/release/vc_redist.x64.exe'

if (-not (Test-Path -LiteralPath $CachedInstaller -PathType Leaf)) {
    Write-Output 'STATUS: Downloading Microsoft Visual C++ Runtime setup'
    $folder = Split-Path -Parent $CachedInstaller
    # An unelevated installed copy cannot write under Program Files; TEMP takes the download then.
    try {
        if ($folder -and -not (Test-Path -LiteralPath $folder)) { New-Item -ItemType Directory -Path $folder -Force | Out-Null }
        [IO.File]::Create("$CachedInstaller.download").Dispose()
    }
    catch { $CachedInstaller = Join-Path $env:TEMP 'vc_redist.x64.exe' }
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
    $partial = "$CachedInstaller.download"
    try {
        (New-Object Net.WebClient).DownloadFile($downloadUrl, $partial)
        Move-Item -LiteralPath $partial -Destination $CachedInstaller -Force
    }
    catch {
        Remove-Item -LiteralPath $partial -Force -ErrorAction SilentlyContinue
        [Console]::Error.WriteLine("The runtime setup could not be downloaded: $($_.Exception.Message)")
        exit 1
    }
}

Write-Output 'STATUS: Running Microsoft setup'
$setup = Start-Process -FilePath $CachedInstaller -ArgumentList '/install', '/passive', '/norestart' -Wait -PassThru
switch ($setup.ExitCode) {
    0 { Write-Output 'STATUS: Microsoft Visual C++ Runtime installed' }
    1638 { Write-Output 'STATUS: A newer or equal Microsoft Visual C++ Runtime is already installed' }
    3010 { Write-Output 'STATUS: Microsoft Visual C++ Runtime installed'; Write-Output 'RESULT:RestartRequired=True' }
    1641 { Write-Output 'STATUS: Microsoft Visual C++ Runtime installed'; Write-Output 'RESULT:RestartRequired=True' }
    default {
        [Console]::Error.WriteLine("Microsoft setup failed with exit code $($setup.ExitCode).")
        exit $setup.ExitCode
    }
}
exit 0
