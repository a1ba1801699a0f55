@echo off
rem Runs the package's installer, Instalar-Jalmera.ps1 beside this file, with the arguments it was
rem given, and returns its exit code (Setup restores the update channel when it is not 0).
powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~dp0Instalar-Jalmera.ps1" %*
exit /b %ERRORLEVEL%
