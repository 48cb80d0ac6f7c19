#!/usr/bin/env bash
# Builds the library and runs its tests against this machine's PostgreSQL 15 cluster: starts it
# when it is down and sets the password that the tests log in with (run as root).
set -euo pipefail
cd "$(dirname "$0")"
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
export PGPASSWORD=${PGPASSWORD:-gallator}
runuser -u postgres -- psql -p 5432 -qc "ALTER USER postgres PASSWORD '$PGPASSWORD'"
dotnet test
