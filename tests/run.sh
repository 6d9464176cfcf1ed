#!/usr/bin/env bash
# Builds everything and runs all tests (the README's test command).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Platform.sln
dotnet test Platform.sln --no-build
