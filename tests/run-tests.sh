#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test with Mono under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/HeadsetService.Tests -c Release
export ProgramData="$(mktemp -d)" LocalAppData="$(mktemp -d)" MONO_IOMAP=all
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
log="$(mktemp)"
status=0
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/HeadsetService.Tests/bin/Release/net48/HeadsetService.Tests.dll | tee "$log" || status=$?
# xunit's summary as one closing line: N passed, N failed, N skipped
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
    while read -r total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
    done
exit "$status"
