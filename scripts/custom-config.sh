#!/usr/bin/env bash
# 003's example start: opens Custom Configuration (frmMain) on a company as the settings program (002) does, on an X display
# (Xvfb when there is none). The company is the test company database, made anew from the schemas when missing.
# usage: bash scripts/custom-config.sh [screenshot.png]   (with a file: saves the form's picture and closes it)
set -uo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh || exit 1
export MONO_IOMAP=all PGUSER=wms PGPASSWORD=wms PGHOST=127.0.0.1
db="${WMS_TEST_DB:-wms_test_company}"
dotnet build CustomCofiguration/Example/Example.csproj -v q -clp:NoSummary || exit 1
if ! psql -d "$db" -tAc 'SELECT 1 FROM "OADM"' >/dev/null 2>&1; then
  createdb "$db" && psql -q -d "$db" -f stubs/SAPbobsCOM/schema.sql && psql -q -d "$db" -f CylaLia.WebAPI/src/Database/schema.sql &&
  psql -q -d "$db" -c "INSERT INTO \"OADM\" (\"CompnyName\", \"Version\", \"LawsSet\", \"MainCurncy\") VALUES ('Test company', 1000190, 'PL', 'PLN');
    INSERT INTO \"OUSR\" (\"USERID\", \"USER_CODE\", \"U_NAME\", \"PASSWORD\", \"SUPERUSER\") VALUES (1, '$PGUSER', 'Test manager', '$PGPASSWORD', 'Y');" || exit 1
fi
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :91 -screen 0 1600x1200x24 >/dev/null 2>&1 & xvfb=$!
  trap 'kill $xvfb' EXIT
  export DISPLAY=:91
  sleep 1
fi
mono CustomCofiguration/Example/bin/Debug/net48/CustomCofiguration.Example.exe 127.0.0.1 "$db" "$PGUSER" "$PGPASSWORD" "$@"
