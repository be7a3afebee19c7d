#!/usr/bin/env bash
# Builds every part in Valbera.sln and runs its tests (JalreTix's net48 tests under Mono).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Valbera.sln
dotnet test Valbera.sln --no-build
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
mono "${packages}xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/JalreTix.Tests/bin/Debug/net48/JalreTix.Tests.dll
