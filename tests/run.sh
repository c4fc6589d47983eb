#!/bin/bash
# The test command: installs what this machine lacks, starts the S3 (moto_server) and FTP servers on
# loopback, builds, and runs the tests with xunit's console runner under Mono.
set -e
cd "$(dirname "$0")/.."
dpkg -s mono-devel python3-pyftpdlib >/dev/null 2>&1 || { apt-get update && apt-get install -y mono-devel python3-pyftpdlib; }
# the FTP host names that the code names point at this machine
grep -q "ftp.files-host.example" /etc/hosts || echo "127.0.0.1 ftp.upload-server.example upload-server.example ftp.files-host.example" >> /etc/hosts

work=$(mktemp -d)
export S3_SERVICE_URL=http://127.0.0.1:5123 S3_BUCKET=patient-treatments FTP_ROOT=$work/ftp
moto_server -H 127.0.0.1 -p 5123 > "$work/moto.log" 2>&1 &
pids=$!
/usr/bin/python3 tests/ftp_server.py "$FTP_ROOT" > "$work/ftp.log" 2>&1 &
pids="$pids $!"
trap 'kill $pids 2>/dev/null || true' EXIT

dotnet build tests/Tests.csproj -c Release -nologo -v q
for i in $(seq 60); do curl -sf -X PUT "$S3_SERVICE_URL/$S3_BUCKET" >/dev/null && break; sleep 1; done
MONO_IOMAP=all mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Release/net48/Tests.dll -parallel none
