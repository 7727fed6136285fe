#!/bin/bash
# Builds everything and runs all the tests in the 32-bit runtime (tools/mono32).
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
out=tests/bin/Debug/net48
# Initialize never overwrites a file that exists: start from what the build alone leaves.
rm -rf "$out/bin" "$out/MathNet.Numerics.dll" "$out/log.txt"
tools/mono32 "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$out/Tests.dll"
