#!/bin/sh
# Builds the program and its tests, then runs the tests under Mono and Xvfb with the stand-ins of stubs/.
here=$(cd "$(dirname "$0")" && pwd)
stubs="$here/../stubs"
dotnet build "$here/SpeedDoctor.Tests.csproj" -nologo -v q || exit 1
export PATH="$stubs/tools:$PATH" LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
out="$here/bin/Debug/net48"
timeout 600 xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/runner/xunit.console.exe" "$out/SpeedDoctor.Tests.dll" \
    -noappdomain -parallel none "$@" > "$out/tests.log" 2>&1
rc=$?
cat "$out/tests.log"
awk '/Total: [0-9]+, Errors/ { gsub(",", ""); print $3 - $5 - $7 - $9 " passed, " $5 + $7 " failed, " $9 " skipped" }' "$out/tests.log"
exit $rc
