#!/usr/bin/env bash
# Installs what the build and the tests need (Debian), starts PostgreSQL on 127.0.0.1 and creates the WMS role.
set -euo pipefail
# psql below runs as postgres: drop the role settings a caller may have exported for the tests.
unset PGUSER PGPASSWORD
need=()
for p in mono-complete postgresql xvfb imagemagick; do dpkg -s "$p" >/dev/null 2>&1 || need+=("$p"); done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
pg_lsclusters -h | while read -r ver name _; do pg_ctlcluster "$ver" "$name" start 2>/dev/null || true; done
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
# Each test registers its own company connection, as each login opens one: room for a whole run.
if [ "$(su postgres -c "psql -tAc 'SHOW max_connections'")" -lt 500 ]; then
  su postgres -c "psql -q -c 'ALTER SYSTEM SET max_connections = 500'"
  pg_lsclusters -h | while read -r ver name _; do pg_ctlcluster "$ver" "$name" restart; done
  for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
fi
su postgres -c "psql -q -tAc \"SELECT 1 FROM pg_roles WHERE rolname='wms'\"" | grep -q 1 \
  || su postgres -c "psql -q -c \"CREATE ROLE wms LOGIN CREATEDB PASSWORD 'wms'\""
