@echo off
rem Makes the root CA (when missing) and the server certificate for -fqdn NAME with OpenSSL at %openssl%
rem Usage: generate-cert.bat -fqdn NAME [-silent true]
setlocal
set FQDN=
set SILENT=false
:args
if "%~1"=="" goto run
if /i "%~1"=="-fqdn" set FQDN=%~2
if /i "%~1"=="-silent" set SILENT=%~2
shift
shift
goto args
:run
cd /d "%~dp0"
if "%FQDN%"=="" echo -fqdn is required & exit /b 1
if not exist certs\ca mkdir certs\ca
if not exist certs\server mkdir certs\server
if not exist certs\ca\lanvero-root-ca.crt (
  "%openssl%" req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Local Resource Server Root CA" -keyout certs\ca\lanvero-root-ca.key -out certs\ca\lanvero-root-ca.crt || exit /b 1
)
"%openssl%" req -newkey rsa:2048 -nodes -subj "/CN=%FQDN%" -keyout certs\server\device.key -out certs\server\device.csr || exit /b 1
echo subjectAltName=DNS:%FQDN%> certs\server\device.ext
"%openssl%" x509 -req -days 825 -in certs\server\device.csr -CA certs\ca\lanvero-root-ca.crt -CAkey certs\ca\lanvero-root-ca.key -CAcreateserial -extfile certs\server\device.ext -out certs\server\device.crt || exit /b 1
"%openssl%" pkcs12 -export -passout pass: -inkey certs\server\device.key -in certs\server\device.crt -out certs\server\device.pfx || exit /b 1
if /i not "%SILENT%"=="true" pause
