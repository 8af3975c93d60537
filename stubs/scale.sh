#!/usr/bin/env bash
# Stand-in for a serial scale on this machine: socat makes a pty linked at LINK (e.g. /dev/ttyUSB0,
# where SerialPort.GetPortNames finds it) and answers the command W with "  WEIGHT UNIT\r\n",
# after DELAY seconds if given; without a weight it answers nothing. Open it with
# stubs/libptyserial.so preloaded.
# Usage: stubs/scale.sh LINK [WEIGHT UNIT [DELAY]]
if [ "$1" = --respond ]; then
  while IFS= read -r cmd; do
    [ -n "$2" ] && [ "${cmd%$'\r'}" = W ] && sleep "${4:-0}" && printf '  %s %s\r\n' "$2" "$3"
  done
  exit 0
fi
while true; do
  socat PTY,link="$1",raw,echo=0 EXEC:"bash $0 --respond $2 $3 $4"
done
