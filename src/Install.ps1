# Drift Snip install work, run by Program.RunEmbeddedPowerShell. Each step reports
# "PROGRESS|pct|label" on stdout; a failure writes its plain message on stderr and exits 1.
param(
    [Parameter(Mandatory = $true)][string]$InstallDir,
    [Parameter(Mandatory = $true)][string]$PayloadDir,
    [switch]$NoContextMenu,
    [switch]$NoShortcuts,
    [switch]$AutoStart
)
$ErrorActionPreference = 'Stop'

function Report([int]$Pct, [string]$Label) { Write-Host "PROGRESS|$Pct|$Label" }

try {
    Report 10 'Verifying Python runtime...'
    $python = $null
    foreach ($cmd in Get-Command python, python3 -CommandType Application -ErrorAction SilentlyContinue) {
        # Native output on stderr must not stop the script, so Stop is lifted around the call.
        $ErrorActionPreference = 'Continue'
        $version = & $cmd.Source --version 2>&1 | Out-String
        $ErrorActionPreference = 'Stop'
        if ($version -match '^Python 3\.') { $python = $cmd.Source; break }
    }
    if (-not $python) { throw 'Python 3 was not found on PATH. Install Python 3 and run setup again.' }
    $pythonw = Join-Path (Split-Path $python) 'pythonw.exe'
    if (-not (Test-Path $pythonw)) { $pythonw = $python }

    Report 35 'Copying payload...'
    # Without -Force, an existing file in the folder's place is an error rather than overwritten.
    if (-not (Test-Path -Path $InstallDir -PathType Container)) { New-Item -ItemType Directory -Path $InstallDir | Out-Null }
    Copy-Item -Path (Join-Path $PayloadDir '*') -Destination $InstallDir -Recurse -Force

    Report 58 'Installing vision packages...'
    $requirements = Join-Path $InstallDir 'requirements.txt'
    # pip runs only when the list names a package; per user, so no admin is needed.
    if (Get-Content $requirements | Where-Object { $_ -match '^\s*[^#\s]' }) {
        $ErrorActionPreference = 'Continue'
        $pipOut = & $python -m pip install --user --disable-pip-version-check -r $requirements 2>&1
        $ErrorActionPreference = 'Stop'
        if ($LASTEXITCODE -ne 0) { throw "pip could not install the Python packages: $($pipOut | Select-Object -Last 1)" }
    }

    Report 84 'Integrating with Windows...'
    $launcher = Join-Path $InstallDir 'DriftSnip.cmd'
    Set-Content -Path $launcher -Encoding Ascii -Value @(
        '@echo off',
        "start `"`" `"$pythonw`" `"%~dp0DriftSnip.pyw`"")

    if (-not $NoContextMenu) {
        $key = 'HKCU:\Software\Classes\Directory\Background\shell\DriftSnip'
        New-Item -Path $key -Value 'Drift Snip' -Force | Out-Null
        New-Item -Path "$key\command" -Value "`"$launcher`"" -Force | Out-Null
    }

    $shell = New-Object -ComObject WScript.Shell
    $folders = @()
    if (-not $NoShortcuts) { $folders += 'Desktop', 'Programs' }
    if ($AutoStart) { $folders += 'Startup' }
    foreach ($folder in $folders) {
        $link = $shell.CreateShortcut((Join-Path $shell.SpecialFolders.Item($folder) 'Drift Snip.lnk'))
        $link.TargetPath = $launcher
        $link.WorkingDirectory = $InstallDir
        $link.Save()
    }
    exit 0
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
