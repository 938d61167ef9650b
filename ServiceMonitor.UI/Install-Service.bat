@echo off
rem Installs PRIROBEX Service Monitor from the unzipped package this script is in.
rem Run as administrator: it copies the package into the install folder, installs, registers
rem and starts the service with the installed ServiceMonitor.UI.exe, then opens it from there.
setlocal
set "TARGET=%ProgramFiles%\PRIROBEX\ServiceMonitor"
set "UI=%TARGET%\ServiceMonitor.UI.exe"

echo Copying the program into %TARGET%
xcopy "%~dp0*" "%TARGET%\" /E /I /Y /Q
if errorlevel 1 goto copyfailed

"%UI%" install
if errorlevel 1 goto stepfailed
"%UI%" register
if errorlevel 1 goto stepfailed
"%UI%" start
if errorlevel 1 goto stepfailed

start "" "%UI%"
exit /b 0

:copyfailed
echo.
echo The program could not be copied into %TARGET%. Run this script as administrator; to replace an installed version, run Upgrade-Service.bat.
pause
exit /b 1

:stepfailed
echo.
echo ServiceMonitor.UI.exe ended with exit code %errorlevel% in the step above; nothing after it was run.
pause
exit /b 1
