#!/usr/bin/env bash
# Starts PostgreSQL (installed when missing), the SQL Server stand-in, the outside-service
# stand-ins and the API on http://127.0.0.1:5000 (API_PORT to change it), with an
# appsettings.json that points the API at the stand-ins. Ctrl+C stops them all.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
CONFIG=Release
cd "$ROOT"
ART=()
[ -n "${SELLANOR_ARTIFACTS:-}" ] && ART=(--artifacts-path "$SELLANOR_ARTIFACTS")
dotnet build SellaNor.sln -c "$CONFIG" -nologo -clp:ErrorsOnly "${ART[@]}"
source "$ROOT/tools/standin-env.sh"
API_DIR="$WORK/api"
cp -r "$(bin_dir 002_SellaNorApi SellaNor.Api)" "$API_DIR"
cat >"$API_DIR/appsettings.json" <<JSON
{
  "Database": { "Server": "$SELLANOR_SQL_SERVER", "UserId": "sa", "Password": "stand-in",
                "DatabaseName": "SellaNor", "Encrypt": false, "TrustServerCertificate": true },
  "Kiosk": { "No": 1 },
  "Jwt": { "Key": "$(head -c 48 /dev/urandom | base64 -w0)" },
  "Licence": { "ApiUrl": "$SELLANOR_SERVICES_URL" },
  "CurrencyRates": { "Url": "$SELLANOR_SERVICES_URL/kurlar" }
}
JSON
# The README's example company (EXAMPLE_COMPANY= to skip it).
if [ -n "${EXAMPLE_COMPANY-DEMO}" ]; then dotnet run "$ROOT/tools/example-company.cs" "${EXAMPLE_COMPANY:-DEMO}"; fi
cd "$API_DIR"
dotnet SellaNor.Api.dll --urls "http://127.0.0.1:${API_PORT:-5000}"
