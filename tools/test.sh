#!/usr/bin/env bash
# Builds the whole solution and runs the tests against the SQL Server stand-in over a throw-away
# PostgreSQL cluster (installed and started here when missing). Usage: bash tools/test.sh [dotnet test args]
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
CONFIG=Release
cd "$ROOT"
dotnet build SellaNor.sln -c "$CONFIG" -nologo -clp:ErrorsOnly
source "$ROOT/tools/standin-env.sh"
dotnet test tests/SellaNor.Tests/SellaNor.Tests.csproj -c "$CONFIG" --no-build -nologo "$@"
