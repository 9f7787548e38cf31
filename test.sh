#!/bin/bash
# Builds everything and runs all tests (xunit.console under mono and Xvfb) with the stand-ins in stubs/.
set -e
cd "$(dirname "$0")"
./build.sh
root=$PWD
out=$root/tests/UK_GIS.Tests/bin/Release/net48
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
cp "$pkgs/xunit.runner.console/2.9.3/tools/net472/"* "$out/"
export PATH="$root/stubs:$PATH" LANG=ru_RU.UTF-8 GIS_SERVER="$root/stubs/GisServer/bin/Release/net10.0/GisServer.dll"
cd "$out"
set +e
xvfb-run -a -s "-screen 0 1280x1024x24" mono xunit.console.exe UK_GIS.Tests.dll -noappdomain -noshadow -parallel none "$@" | tee test.log
rc=${PIPESTATUS[0]}
# the summary as a plain closing line
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' test.log |
    while read -r t e f s; do echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; done
exit "$rc"
