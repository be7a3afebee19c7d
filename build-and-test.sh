#!/usr/bin/env bash
# Builds every part in Valbera.sln and runs its tests (JalreTix's net48 tests under Mono).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Valbera.sln
# The desktop app's tests start the app, whose service URLs (Resources.resx) name the stand-in server on
# 127.0.0.1:5080: it runs for the length of the tests.
dotnet stubs/Server/bin/Debug/net10.0/StandInServer.dll > /tmp/valbera-stand-in.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 3
dotnet test Valbera.sln --no-build
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
mono "${packages}xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/JalreTix.Tests/bin/Debug/net48/JalreTix.Tests.dll
