#!/bin/bash
# Builds everything and starts the example, which does the host's part, in the 32-bit runtime:
# ./run.sh 1,2 3,4 5,6 evaluates mwsvd of [1 2; 3 4; 5 6].
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
tools/mono32 example/bin/Debug/net48/Example.exe "$@"
