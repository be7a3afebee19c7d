#!/usr/bin/env bash
# Builds every part in Valbera.sln and runs its tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test Valbera.sln
