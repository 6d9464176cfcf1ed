#!/usr/bin/env bash
# Builds everything and runs all tests (the README's test command).
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
dotnet build Platform.sln
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/ptyshim/ptyshim.so" xvfb-run -a -s "-screen 0 1024x768x24" dotnet test Platform.sln --no-build
