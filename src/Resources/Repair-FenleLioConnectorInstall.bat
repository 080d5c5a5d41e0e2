@echo off
rem Fix Connector Install Issues: removes the FenleLio Connector's ClickOnce folders and
rem residue for this user, so that the Connector installs cleanly again. Folders of other
rem ClickOnce applications are left as they are.
setlocal

echo FenleLio Connector install repair
echo.
echo Closing the FenleLio Connector...
taskkill /IM FenleLioConnector.exe /F >nul 2>&1

set "APPS=%LOCALAPPDATA%\Apps\2.0"
echo Removing FenleLio Connector folders from the ClickOnce cache (%APPS%)...
if exist "%APPS%" (
    for /d /r "%APPS%" %%D in (fenl*) do (
        if exist "%%D" (
            echo   %%D
            rmdir /s /q "%%D"
        )
    )
)

echo Removing FenleLio Connector shortcuts...
if exist "%APPDATA%\Microsoft\Windows\Start Menu\Programs\FenleLio\FenleLio Connector.appref-ms" del /f /q "%APPDATA%\Microsoft\Windows\Start Menu\Programs\FenleLio\FenleLio Connector.appref-ms"
if exist "%USERPROFILE%\Desktop\FenleLio Connector.appref-ms" del /f /q "%USERPROFILE%\Desktop\FenleLio Connector.appref-ms"

echo Removing the FenleLio Connector's per-user uninstall entry...
for /f "delims=" %%K in ('reg query "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall" /s /f "FenleLio Connector" /d 2^>nul ^| findstr /b "HKEY_"') do (
    echo   %%K
    reg delete "%%K" /f >nul
)

echo.
echo Done. Install the FenleLio Connector again from its download page.
pause
