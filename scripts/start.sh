#!/usr/bin/env bash
# Starts what the program needs, then runs the program until it is stopped.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
cd src
exec dotnet run
