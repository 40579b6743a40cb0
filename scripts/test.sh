#!/usr/bin/env bash
# Builds both parts, the example and the tests, then runs the tests under 32-bit Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -nologo -v q
dotnet build tests/NativeStrings.Tests/NativeStrings.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
scripts/mono32.sh "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe" \
  tests/NativeStrings.Tests/bin/Debug/net48/NativeStrings.Tests.dll -noappdomain
