# Stand-in for the GRAFANA folder's Python environment activation: puts env/Scripts (gfnpy.exe) on PATH.
$env:PATH = $PSScriptRoot + [IO.Path]::PathSeparator + $env:PATH
