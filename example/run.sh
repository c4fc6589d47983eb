#!/bin/bash
# Starts the example: builds it, starts moto_server on loopback with the bucket, and runs one patient
# sync from the device folder example/device into a new data folder.
set -e
cd "$(dirname "$0")/.."
project=$PWD
dotnet build example/Example.csproj -c Release -nologo -v q
work=$(mktemp -d)
moto_server -H 127.0.0.1 -p 5124 > "$work/moto.log" 2>&1 &
trap "kill $! 2>/dev/null || true" EXIT
for i in $(seq 60); do curl -sf -X PUT http://127.0.0.1:5124/patient-treatments >/dev/null && break; sleep 1; done
cd "$work"
MONO_IOMAP=all mono "$project/example/bin/Release/net48/Example.exe" "$work/data/" "$project/example/device" http://127.0.0.1:5124 patient-treatments
echo "data folder: $work/data; bucket: $(curl -s http://127.0.0.1:5124/patient-treatments | grep -o '<Key>[^<]*</Key>' | tr '\n' ' ')"
