#!/usr/bin/env bash
# Starts the WMS service host (PostgreSQL running) the way the Windows service does, in the foreground.
set -uo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh || exit 1
export MONO_IOMAP=all
# The ERP stand-in signs in to the company database with the standard PostgreSQL settings.
export PGUSER=wms PGPASSWORD=wms
dotnet build Backend.sln -v q -clp:NoSummary || exit 1
# The settings program (002) writes the service's settings (Mono's common application data is /usr/share);
# where there are none yet, write plain local ones.
settings="/usr/share/CylaLia/CylaLia WMS/Server/WMSServerConfiguration.json"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cat > "$settings" <<'JSON'
{ "Port": 8090, "PortSSL": 0, "SLDServerSAP": "127.0.0.1", "LicenseServerCylaLia": "127.0.0.1:30000",
  "DbServerType": 9, "ConnectionCleanupPeriod": 30, "ConnectionCleanupIdleTime": 60 }
JSON
fi
exec mono CylaLia.WebAPI/bin/Debug/net48/CylaLia.Service.Host.exe
