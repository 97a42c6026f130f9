#!/bin/bash
# Builds both programs, the sound-device stand-in and the tests, then runs every test under Xvfb and Mono.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/winmm
dotnet build MelnoTor.sln -nologo -v:q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
status=0
MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/winmm" xvfb-run -a -s "-screen 0 1600x1000x24" \
  mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow | tee "$log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  while read -r total errors failed skipped; do
    echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
  done
rm -f "$log"
exit $status
