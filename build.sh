#!/bin/bash
# Builds UK_GIS, its tests and the stand-ins in stubs/; installs the Debian packages it needs when missing.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete xvfb xauth chromium chromium-driver gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build UK_GIS.sln -c Release -nologo -v q -clp:ErrorsOnly
dotnet build stubs/GisServer -c Release -nologo -v q -clp:ErrorsOnly
# chrome and chromedriver beside the exe (and beside the test runner)
for out in src/bin/Release/net48 tests/UK_GIS.Tests/bin/Release/net48; do
    [ -d "$out" ] || continue
    mkdir -p "$out/chrometesting"
    cp stubs/chrometesting/chrome.exe "$out/chrometesting/"
    rm -f "$out/chromedriver.exe"
    cp stubs/chromedriver.exe "$out/"
done
