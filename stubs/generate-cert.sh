#!/usr/bin/env bash
# Stand-in for generate-cert.bat and netsh on this machine (they run on Windows only).
# Makes certs/ca/lanvero-root-ca.crt (when missing) and certs/server/device.pfx for FQDN in DIR as
# generate-cert.bat does (in a PKCS#12 form that Mono reads), then "binds" the server certificate
# to PORT where Mono's HttpListener takes it: ~/.config/.mono/httplistener/PORT.cer and PORT.pvk.
# Usage: stubs/generate-cert.sh DIR FQDN PORT
set -e
dir=$1 fqdn=$2 port=$3
cd "$dir"
mkdir -p certs/ca certs/server
if [ ! -f certs/ca/lanvero-root-ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Local Resource Server Root CA" \
    -keyout certs/ca/lanvero-root-ca.key -out certs/ca/lanvero-root-ca.crt
fi
openssl req -newkey rsa:2048 -nodes -subj "/CN=$fqdn" -keyout certs/server/device.key -out certs/server/device.csr
echo "subjectAltName=DNS:$fqdn" > certs/server/device.ext
openssl x509 -req -days 825 -in certs/server/device.csr -CA certs/ca/lanvero-root-ca.crt \
  -CAkey certs/ca/lanvero-root-ca.key -CAcreateserial -extfile certs/server/device.ext -out certs/server/device.crt
openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey certs/server/device.key -in certs/server/device.crt -out certs/server/device.pfx
bind=~/.config/.mono/httplistener
mkdir -p $bind
openssl x509 -in certs/server/device.crt -outform DER -out $bind/$port.cer
openssl rsa -in certs/server/device.key -outform PVK -pvk-none -out $bind/$port.pvk
