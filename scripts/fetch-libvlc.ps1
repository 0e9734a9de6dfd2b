<#
.SYNOPSIS
  Downloads a libVLC 4 build for Windows and unpacks it where the player loads it from.

.DESCRIPTION
  The player (SeldaRia.Player) needs libvlc.dll, libvlccore.dll and the plugins folder of a
  libVLC 4.0 build. LibVlcRuntime looks for them in the "libvlc" folder next to the program; the
  App project copies SeldaRia.App/libvlc there on build. No package registry serves libVLC 4,
  so this script takes the newest VideoLAN nightly for the machine's processor (or the archive
  given with -Url) and unpacks the three parts into -Destination, with the archive's licence file
  as COPYING.LIB.txt.

.EXAMPLE
  pwsh scripts/fetch-libvlc.ps1
  pwsh scripts/fetch-libvlc.ps1 -Arch arm64
  pwsh scripts/fetch-libvlc.ps1 -Url https://example.org/vlc-4.0.0-dev-win64.zip
#>
param(
    [ValidateSet('x64', 'arm64')]
    [string] $Arch = $(if ($env:PROCESSOR_ARCHITECTURE -eq 'ARM64') { 'arm64' } else { 'x64' }),
    [string] $Url,
    [string] $Destination = (Join-Path $PSScriptRoot '..\SeldaRia.App\libvlc')
)
$ErrorActionPreference = 'Stop'

if (-not $Url) {
    $channel = if ($Arch -eq 'arm64') { 'nightly-winarm64-llvm' } else { 'nightly-win64-llvm' }
    $root = "https://artifacts.videolan.org/vlc/$channel/"
    # The channel lists one folder per build, named by date; the newest sorts last.
    $builds = (Invoke-WebRequest -UseBasicParsing $root).Links.href | Where-Object { $_ -match '^\d{8}-\d+/?$' } | Sort-Object
    if (-not $builds) { throw "No builds listed at $root" }
    $folder = $root + ($builds[-1].TrimEnd('/')) + '/'
    $archive = (Invoke-WebRequest -UseBasicParsing $folder).Links.href | Where-Object { $_ -match '^vlc-4.*\.zip$' } | Select-Object -First 1
    if (-not $archive) { throw "No libVLC 4 zip in $folder" }
    $Url = $folder + $archive
}

$work = Join-Path ([System.IO.Path]::GetTempPath()) ("libvlc-" + [guid]::NewGuid())
New-Item -ItemType Directory -Path $work | Out-Null
try {
    $zip = Join-Path $work 'vlc.zip'
    Write-Host "Downloading $Url"
    Invoke-WebRequest -UseBasicParsing -Uri $Url -OutFile $zip
    Expand-Archive -Path $zip -DestinationPath $work
    $dll = Get-ChildItem -Path $work -Recurse -Filter 'libvlc.dll' | Select-Object -First 1
    if (-not $dll) { throw 'The archive holds no libvlc.dll' }
    $from = $dll.DirectoryName

    if (Test-Path $Destination) { Remove-Item -Recurse -Force $Destination }
    New-Item -ItemType Directory -Path $Destination | Out-Null
    Copy-Item (Join-Path $from 'libvlc.dll'), (Join-Path $from 'libvlccore.dll') $Destination
    Copy-Item -Recurse (Join-Path $from 'plugins') (Join-Path $Destination 'plugins')
    # The archive's own licence text; the build ships it as Licenses/libVLC-COPYING.LIB.txt.
    $licence = Get-ChildItem -Path $work -Recurse -File | Where-Object { $_.Name -like 'COPYING.LIB*' } | Select-Object -First 1
    if (-not $licence) { $licence = Get-ChildItem -Path $work -Recurse -File | Where-Object { $_.Name -like 'COPYING*' } | Select-Object -First 1 }
    if ($licence) { Copy-Item $licence.FullName (Join-Path $Destination 'COPYING.LIB.txt') }
    else { Write-Warning 'The archive holds no licence file' }
    Write-Host "libVLC ($Arch) is in $Destination"
}
finally {
    Remove-Item -Recurse -Force $work
}
