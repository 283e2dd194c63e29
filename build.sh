#!/usr/bin/env bash
# Builds every part that is in the solution (see README), then runs the examples and tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Zenvitor.sln -c Release -nologo
passed=0; failed=0
run() { if "$@"; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAILED: $*"; fi; }
run mono 001_EvteNix/example/bin/Release/net48/EvteNix.Example.exe
run xvfb-run -a mono 002_ZenvitorInterop/example/bin/Release/net48/Zenvitor.Interop.Example.exe
run bash tests/dbupdater.sh
run xvfb-run -a mono 004_ZenvitorSystemAdmin/bin/Release/net48/Zenvitor.SystemAdmin.exe --self-test
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
