@echo off
rem Starts the program with both stand-ins: stubs\webusb_serial.c built as webusb_serial.dll
rem beside the exe, and stubs\index.html as the start page through settings.ini.
rem Needs the .NET SDK and MinGW's gcc on PATH; the program runs as 64-bit on 64-bit Windows,
rem so take the 64-bit MinGW there.
setlocal
cd /d "%~dp0.."
dotnet build src -c Release || exit /b 1
set OUT=%CD%\src\bin\Release\net48
gcc -shared -o "%OUT%\webusb_serial.dll" stubs\webusb_serial.c || exit /b 1
set PAGE=%CD:\=/%/stubs/index.html
> "%OUT%\settings.ini" echo file:///%PAGE%
cd /d "%OUT%"
start "" arduinowebusb_wpf.exe
