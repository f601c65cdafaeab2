#!/usr/bin/env bash
# Starts what the tests need, builds, and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test tests/Orion.Services.Tests
