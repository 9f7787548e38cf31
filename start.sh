#!/bin/bash
# Starts UK_GIS.exe (arguments as the program's: head limit=N th=N revoke auto sett=FILE) with its
# stand-ins: the licence server and portal (stubs/GisServer), chrome, xdg-open and schtasks.
set -e
cd "$(dirname "$0")"
./build.sh
root=$PWD
out=$root/src/bin/Release/net48
mkdir -p "$out/logs"
export PATH="$root/stubs:$PATH" LANG=ru_RU.UTF-8

# the settings file that the program will use points the licence server at the stand-in
sett="$out/sett.dat"
for a in "$@"; do
    case "$a" in sett=*) sett="${a#sett=}" ;; esac
done
touch "$sett"
grep -q '^server=' "$sett" || printf 'server=http://127.0.0.1:8085/service\r\n' >> "$sett"

# the stand-in server with a working copy of the sample portal data
if ! (exec 3<>/dev/tcp/127.0.0.1/8085) 2>/dev/null; then
    [ -f "$out/gis-data.json" ] || cp stubs/gis-data.json "$out/gis-data.json"
    dotnet stubs/GisServer/bin/Release/net10.0/GisServer.dll "$out/gis-data.json" &
    server=$!
    trap 'kill $server 2>/dev/null' EXIT
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8085) 2>/dev/null && break; sleep 0.2; done
fi

cd "$out"
if [ -n "$DISPLAY" ]; then
    mono UK_GIS.exe "$@"
else
    xvfb-run -a -s "-screen 0 1280x1024x24" mono UK_GIS.exe "$@"
fi
