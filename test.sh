#!/usr/bin/env bash
# Builds the whole solution and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test NeoFiles.sln
