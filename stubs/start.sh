#!/usr/bin/env bash
# Starts this machine's stand-ins for what only Windows or a device has (README, "On this machine"):
# installs the Debian packages they need, builds stubs/libwinspool.drv.so, stubs/libptyserial.so
# and stubs/InstallUtil.exe, and starts a CUPS raw queue lws-printer (the default) whose device
# socat appends to /tmp/lws-printer.out, a scale on /dev/ttyUSB0 answering 12.34 lb, a slow one
# on /tmp/ttySLOW answering 5.25 kg after 1.5 s and a silent pty on /tmp/ttyQUIET. Each is
# started once; running it again leaves them as they are.
set -e
cd "$(dirname "$0")"
need="mono-complete socat cups libcups2-dev gcc openssl xvfb xdotool"
if ! dpkg -s $need >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
gcc -shared -fPIC -o libwinspool.drv.so winspool.c -lcups
gcc -shared -fPIC -o libptyserial.so ptyserial.c -ldl
mcs -r:System.Configuration.Install.dll InstallUtil.cs
background() { pgrep -f "$*" >/dev/null || (setsid "$@" &) >/dev/null 2>&1 </dev/null; }
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.2; done
lpadmin -p lws-printer -E -v socket://127.0.0.1:9100 && lpadmin -d lws-printer
touch /tmp/lws-printer.out
background socat -u TCP-LISTEN:9100,reuseaddr,fork OPEN:/tmp/lws-printer.out,creat,append
background bash scale.sh /dev/ttyUSB0 12.34 lb
background bash scale.sh /tmp/ttySLOW 5.25 kg 1.5
background bash scale.sh /tmp/ttyQUIET
until [ -e /dev/ttyUSB0 ] && [ -e /tmp/ttySLOW ] && [ -e /tmp/ttyQUIET ]; do sleep 0.2; done
