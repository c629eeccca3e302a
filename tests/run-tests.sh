#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test with Mono under Xvfb.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/HeadsetService.Tests -c Release
export ProgramData="$(mktemp -d)" LocalAppData="$(mktemp -d)" MONO_IOMAP=all
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/HeadsetService.Tests/bin/Release/net48/HeadsetService.Tests.dll
