#!/usr/bin/env bash
# Builds the whole solution and runs the tests against the SQL Server stand-in over a throw-away
# PostgreSQL cluster (installed and started here when missing), with the outside-service
# stand-ins beside it. Usage: bash tools/test.sh [dotnet test args, e.g. --filter Name]
# SELLANOR_ARTIFACTS=/some/dir builds into that folder instead of the projects' bin/ and obj/,
# so that several checkouts' or people's runs don't collide.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
CONFIG=Release
cd "$ROOT"
ART=()
[ -n "${SELLANOR_ARTIFACTS:-}" ] && ART=(--artifacts-path "$SELLANOR_ARTIFACTS")
dotnet build SellaNor.sln -c "$CONFIG" -nologo -clp:ErrorsOnly "${ART[@]}"
source "$ROOT/tools/standin-env.sh"
dotnet test tests/SellaNor.Tests/SellaNor.Tests.csproj -c "$CONFIG" --no-build -nologo "${ART[@]}" "$@"
