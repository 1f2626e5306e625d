#!/usr/bin/env bash
# Installs what is missing, builds the solution and runs the tests; ends with a line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh || exit 1
export MONO_IOMAP=all
# The ERP stand-in signs in to the company database with the standard PostgreSQL settings.
export PGUSER=wms PGPASSWORD=wms
dotnet build Backend.sln -v q -clp:NoSummary || exit 1
out=$(mktemp)
dotnet test tests/Backend.Tests/Backend.Tests.csproj --no-build -v q 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
python3 - "$out" <<'PY'
import re, sys
t = open(sys.argv[1]).read()
m = re.search(r'Failed:\s*(\d+),\s*Passed:\s*(\d+)', t)
aborted = 'Test Run Aborted' in t
print('%s passed, %d failed' % (m.group(2), int(m.group(1)) + aborted) if m else '0 passed, 1 failed')
sys.exit(1 if aborted or not m else 0)
PY
[ $? -ne 0 ] && rc=1
exit $rc
