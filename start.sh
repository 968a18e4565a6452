#!/usr/bin/env bash
# Starts the Bruker device stand-in with the sample composition BRUKER_SAMPLE, runs the host example
# on one tile image, then stops the stand-in.   ./start.sh WORKSPACE TILE.tif [Name=value ...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ $# -lt 2 ]; then
    echo "usage: ./start.sh WORKSPACE TILE.tif [Name=value ...]" >&2
    exit 2
fi
dotnet build "$here/Fenvaza.Bruker.slnx" -nologo -v q -clp:ErrorsOnly
log=$(mktemp)
mono "$here/stubs/BrukerDevice/bin/Debug/net48/BrukerDevice.exe" "${BRUKER_SAMPLE:-Si=0.47,O=0.53}" > "$log" 2>&1 &
device=$!
trap 'kill $device 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do
    grep -q "listening" "$log" && break
    sleep 0.1
done
cat "$log"
LD_PRELOAD="$here/examples/FenvazaHost/bin/Debug/net48/libOpenCvSharpExtern.so" mono "$here/examples/FenvazaHost/bin/Debug/net48/FenvazaHost.exe" "$@"
