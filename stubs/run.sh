#!/bin/bash
# Stand-in line, not part of the program. Builds the tty shim, links one end of a socat pty pair
# as /dev/ttyUSB0, starts the controller stand-in (ControllerSim.cs) on the other end, and runs
# the given command with the shim preloaded. All of it runs in a private mount namespace where
# /dev/null covers each /dev/ttyS* (this machine's console), so no port test ever opens one.
# Usage: stubs/run.sh COMMAND [ARGS...]; ZONES="1 2 3" sets the stand-in's addresses.
set -e
STUBS=$(cd "$(dirname "$0")" && pwd)
if [ -z "$IN_STUB_NAMESPACE" ]; then
    exec unshare -m env IN_STUB_NAMESPACE=1 "$0" "$@"
fi
for tty in /dev/ttyS*; do mount --bind /dev/null "$tty"; done
WORK=$(mktemp -d)
gcc -shared -fPIC -o "$WORK/ttyshim.so" "$STUBS/ttyshim.c" -ldl
mcs -out:"$WORK/ControllerSim.exe" "$STUBS/ControllerSim.cs"
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$WORK/controllers" &
SOCAT=$!
trap 'kill $SIM $SOCAT 2>/dev/null; wait; rm -rf "$WORK"' EXIT
while [ ! -e /dev/ttyUSB0 ] || [ ! -e "$WORK/controllers" ]; do sleep 0.1; done
LD_PRELOAD="$WORK/ttyshim.so" mono "$WORK/ControllerSim.exe" "$WORK/controllers" ${ZONES:-1 2 3} &
SIM=$!
sleep 1
export LD_PRELOAD="$WORK/ttyshim.so"
"$@"
