@echo off
rem Upgrades the installed PRIROBEX Service Monitor from the unzipped package this script is in.
rem Run as administrator: it stops the service, copies the new files over the install folder,
rem then reconfigures (install), registers the new version and starts the service.
rem The data folder is left alone.
setlocal
set "TARGET=%ProgramFiles%\PRIROBEX\ServiceMonitor"
set "UI=%TARGET%\ServiceMonitor.UI.exe"

"%UI%" stop
if errorlevel 1 goto stepfailed

echo Copying the new version into %TARGET%
xcopy "%~dp0*" "%TARGET%\" /E /I /Y /Q
if errorlevel 1 goto copyfailed

"%UI%" install
if errorlevel 1 goto stepfailed
"%UI%" register
if errorlevel 1 goto stepfailed
"%UI%" start
if errorlevel 1 goto stepfailed
exit /b 0

:copyfailed
echo.
echo The new version could not be copied into %TARGET%. Close ServiceMonitor.UI.exe and run this script as administrator.
pause
exit /b 1

:stepfailed
echo.
echo ServiceMonitor.UI.exe ended with exit code %errorlevel% in the step above; nothing after it was run.
pause
exit /b 1
