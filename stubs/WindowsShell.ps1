# Stand-in for the Windows shell that this machine lacks, put before a script by powershell.exe:
# an HKCU: drive over a folder (keys are folders, a key's default value is its "(default)" file)
# and a WScript.Shell whose special folders are folders there and whose shortcuts are plain
# files. The folder is ~/.windows-stand-in.
param([string]$Script)

$root = Join-Path $HOME '.windows-stand-in'
New-Item -ItemType Directory -Path "$root/HKCU" -Force | Out-Null
New-PSDrive -Name HKCU -PSProvider FileSystem -Root "$root/HKCU" -Scope Global | Out-Null

function New-Item {
    param([string]$Path, [string]$ItemType, $Value, [switch]$Force)
    if ($Path -notlike 'HKCU:*') { return Microsoft.PowerShell.Management\New-Item @PSBoundParameters }
    $key = Microsoft.PowerShell.Management\New-Item -ItemType Directory -Path $Path -Force:$Force
    if ($PSBoundParameters.ContainsKey('Value')) { Set-Content -LiteralPath (Join-Path $key.FullName '(default)') -Value $Value }
    $key
}

function New-Object {
    param([string]$ComObject)
    if ($ComObject -ne 'WScript.Shell') { throw "No COM class $ComObject on this machine." }
    $folders = @{}
    foreach ($name in 'Desktop', 'Programs', 'Startup') {
        $folders[$name] = (Microsoft.PowerShell.Management\New-Item -ItemType Directory -Path "$root/$name" -Force).FullName
    }
    $shell = [pscustomobject]@{ SpecialFolders = $folders }
    $shell | Add-Member ScriptMethod CreateShortcut {
        param([string]$FullName)
        $link = [pscustomobject]@{ FullName = $FullName; TargetPath = ''; WorkingDirectory = '' }
        $link | Add-Member ScriptMethod Save {
            Set-Content -LiteralPath $this.FullName -Value "TargetPath=$($this.TargetPath)", "WorkingDirectory=$($this.WorkingDirectory)"
        }
        $link
    }
    $shell
}

& $Script @args
exit $LASTEXITCODE
