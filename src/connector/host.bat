@powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~dp0host.ps1"
