# Windows update helper of the BRIRARO Connector, started by WindowsUpdateApplier once the
# package is verified and staged. It waits for the old connector to exit, swaps the install
# folder for the stage, starts the new version and rolls back when it never reports ready.
param([Parameter(Mandatory = $true)][string]$ManifestPath)

$ErrorActionPreference = 'Stop'
$m = Get-Content -LiteralPath $ManifestPath -Raw | ConvertFrom-Json
$id = [IO.Path]::GetFileName($m.stageDirectory).Substring('.A78Connector-stage-'.Length)
$parent = Split-Path -Parent $m.installDirectory
$failed = Join-Path $parent ('.A78Connector-failed-' + $id)
$exe = Join-Path $m.installDirectory 'BRIRARO.Connector.exe'

function Log([string]$text) {
    Add-Content -LiteralPath $m.logPath -Value ((Get-Date).ToString('o') + ' ' + $text)
}

try {
    Log "Warte auf das Ende von Prozess $($m.processId)."
    $old = Get-Process -Id $m.processId -ErrorAction SilentlyContinue
    if ($old -and -not $old.WaitForExit(600000)) { throw 'Der alte Connector hat sich nicht beendet.' }

    Move-Item -LiteralPath $m.installDirectory -Destination $m.backupDirectory
    Log 'Alte Version gesichert.'
    Move-Item -LiteralPath $m.stageDirectory -Destination $m.installDirectory
    Log 'Neue Version eingesetzt.'
} catch {
    Log "Update nicht angewendet: $_"
    if (-not (Test-Path -LiteralPath $m.installDirectory) -and (Test-Path -LiteralPath $m.backupDirectory)) {
        Move-Item -LiteralPath $m.backupDirectory -Destination $m.installDirectory
    }
    Start-Process -FilePath $exe
    exit 1
}

$new = Start-Process -FilePath $exe -ArgumentList ('--update-ready="' + $m.readyPath + '"') -PassThru
Log "Neue Version gestartet (PID $($new.Id))."
$deadline = (Get-Date).AddSeconds(30)
while ((Get-Date) -lt $deadline -and -not $new.HasExited -and -not (Test-Path -LiteralPath $m.readyPath)) {
    Start-Sleep -Milliseconds 250
}
if (Test-Path -LiteralPath $m.readyPath) {
    Log 'Neue Version hat den Start bestätigt.'
    Remove-Item -LiteralPath $m.backupDirectory -Recurse -Force -ErrorAction SilentlyContinue
    exit 0
}

Log 'Neue Version hat den Start nicht bestätigt, Rückkehr zur alten Version.'
if (-not $new.HasExited) { Stop-Process -Id $new.Id -Force; $new.WaitForExit(10000) | Out-Null }
Move-Item -LiteralPath $m.installDirectory -Destination $failed
Move-Item -LiteralPath $m.backupDirectory -Destination $m.installDirectory
Start-Process -FilePath $exe
Log 'Alte Version wieder gestartet.'
exit 1
