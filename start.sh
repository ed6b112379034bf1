#!/bin/sh
# Starts the receiver stand-in (stubs/receiver.py, which takes this script's options) and FenbeDex
# on its port, with the serial-line stand-in preloaded. Build first with `dotnet build`.
here=$(cd "$(dirname "$0")" && pwd)
python3 "$here/stubs/receiver.py" "$@" &
receiver=$!
trap 'kill $receiver 2>/dev/null' EXIT
sleep 1
"$here/stubs/with-preload" mono "$here/src/SPARKPCSoftLoader/bin/Debug/net48/SPARKPCSoftLoader.exe"
