# Installs Jalmera Taller from this package (the folder this script is in). Setup runs it through
# Instalar-Jalmera.cmd for a first install or a repair; the client's updater (JalmeraUpdater.StartInstaller)
# runs it with -Actualizacion from Updates\paquete-<v>, and the new version is kept only once the new
# client confirms it (Updates\confirmada-<v>.ok); otherwise the previous one comes back.
param(
    [switch]$Actualizacion,
    [int]$EsperarProceso,
    [string]$InstallRoot = (Join-Path $env:LOCALAPPDATA 'Programs\Jalmera-Taller'),
    [string]$DataRoot,
    [string]$ShortcutRoot = [Environment]::GetFolderPath('Desktop')
)
$ErrorActionPreference = 'Stop'
$paquete = $PSScriptRoot
$version = (Get-Content (Join-Path $paquete 'version.txt') -Raw).Trim()
if (-not $DataRoot) {
    # The client's data root (SettingsStore.DefaultRoot): JALMERA_DATA_DIR, else the deployment's data
    # folder under LOCALAPPDATA.
    $carpeta = (Get-Content (Join-Path $paquete 'App\deployment.json') -Raw | ConvertFrom-Json).dataFolder
    $DataRoot = if ($env:JALMERA_DATA_DIR) { $env:JALMERA_DATA_DIR } else { Join-Path $env:LOCALAPPDATA $carpeta }
}
$partes = 'App', 'Jalmera.Backend', 'version.txt'
$cliente = Join-Path $InstallRoot 'App\Jalmera.exe'
$updates = Join-Path $DataRoot 'Updates'
$confirmada = Join-Path $updates "confirmada-$version.ok"
$pendiente = Join-Path $updates 'pendiente-confirmar.txt'

# Stops the client and the backend that run from the install root, so their folders can be replaced.
function Detener {
    Get-Process 'Jalmera', 'Jalmera.Backend' -ErrorAction SilentlyContinue |
        Where-Object { $_.Path -and $_.Path.StartsWith($InstallRoot, [StringComparison]::OrdinalIgnoreCase) } |
        Stop-Process -Force -PassThru | Wait-Process -ErrorAction SilentlyContinue
}

# Copies App\, Jalmera.Backend\ and version.txt under the install root (none of them may be there yet),
# the workshop's KIRA configuration into the data root, where KiraConfig.Load reads it, and makes the shortcut.
function Instalar {
    New-Item -ItemType Directory -Force $InstallRoot, $DataRoot, $ShortcutRoot | Out-Null
    foreach ($parte in $partes) { Copy-Item (Join-Path $paquete $parte) (Join-Path $InstallRoot $parte) -Recurse }
    Copy-Item (Join-Path $paquete 'kira-config.json') (Join-Path $DataRoot 'kira-config.json') -Force
    $atajo = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path $ShortcutRoot 'Jalmera Taller.lnk'))
    $atajo.TargetPath = $cliente
    $atajo.WorkingDirectory = Split-Path $cliente
    $atajo.Save()
}

# Writes a file under Updates for the client's updater to read: UTF-8 without BOM, like Setup.
function Escribir([string]$archivo, [string]$texto) { [IO.File]::WriteAllText((Join-Path $updates $archivo), $texto) }

if (-not $Actualizacion) {
    Detener
    foreach ($parte in $partes) { Remove-Item (Join-Path $InstallRoot $parte) -Recurse -Force -ErrorAction SilentlyContinue }
    Instalar
    exit 0
}

# The client starts this and then closes; it takes the install back as not started after two minutes.
if ($EsperarProceso) { Wait-Process -Id $EsperarProceso -Timeout 120 -ErrorAction SilentlyContinue }
if ($EsperarProceso -and (Get-Process -Id $EsperarProceso -ErrorAction SilentlyContinue)) { exit 1 }

New-Item -ItemType Directory -Force $updates | Out-Null
Remove-Item $confirmada -ErrorAction SilentlyContinue
Detener
try {
    foreach ($parte in $partes) {
        Remove-Item (Join-Path $InstallRoot "$parte.anterior") -Recurse -Force -ErrorAction SilentlyContinue
        Move-Item (Join-Path $InstallRoot $parte) (Join-Path $InstallRoot "$parte.anterior")
    }
    Instalar
    Escribir 'pendiente-confirmar.txt' $version
    Start-Process $cliente
    # The new client confirms once its voice backend answers (MainWindow.ConfirmUpdate).
    $hasta = (Get-Date).AddMinutes(3)
    while (-not (Test-Path $confirmada) -and (Get-Date) -lt $hasta) { Start-Sleep -Seconds 2 }
    if (-not (Test-Path $confirmada)) { throw "La version $version no se confirmo." }
    foreach ($parte in $partes) { Remove-Item (Join-Path $InstallRoot "$parte.anterior") -Recurse -Force }
    $estado = 'ok'
}
catch {
    # Rollback: the previous version comes back and this one is not offered again (rechazada.txt).
    Detener
    foreach ($parte in $partes) {
        if (Test-Path (Join-Path $InstallRoot "$parte.anterior")) {
            Remove-Item (Join-Path $InstallRoot $parte) -Recurse -Force -ErrorAction SilentlyContinue
            Move-Item (Join-Path $InstallRoot "$parte.anterior") (Join-Path $InstallRoot $parte)
        }
    }
    Escribir 'rechazada.txt' $version
    $estado = 'fallida'
}
Escribir 'resultado.json' (@{ status = $estado; version = $version } | ConvertTo-Json -Compress)
Remove-Item $pendiente -ErrorAction SilentlyContinue
if ($estado -eq 'ok') { exit 0 }
Start-Process $cliente
exit 1
