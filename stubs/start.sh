#!/bin/sh
# Builds SpeedDoctor and starts it off Windows with the stand-ins of this folder: the programs in
# tools/ first on PATH and the native libraries built into bin/ on the library path; under Xvfb when
# there is no display. Arguments go to the program (for example --page 2).
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/../src/SpeedDoctor.csproj" -nologo -v q || exit 1
export PATH="$here/tools:$PATH" LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exe="$here/../src/bin/Debug/net48/SpeedDoctor.exe"
if [ -n "$DISPLAY" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"
