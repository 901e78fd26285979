#!/usr/bin/env bash
# Usage: scripts/run.sh test | start
# Starts PostgreSQL (installing it where missing) with the password that the example's settings use,
# then runs the tests or starts the example on http://127.0.0.1:5000.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update && apt-get install -y postgresql
fi
read -r pg_version pg_cluster pg_port pg_status _ < <(pg_lsclusters -h | head -n 1)
if [ "$pg_status" != online ]; then
    # A copied machine may hold the lock file of a server that is gone; its pid may now be another process's.
    rm -f /var/run/postgresql/.s.PGSQL."$pg_port".lock
    pg_ctlcluster "$pg_version" "$pg_cluster" start
fi
for _ in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""

case "${1:-}" in
    test) dotnet test tests/Tests.csproj ;;
    start) dotnet run --project example -- --urls http://127.0.0.1:5000 ;;
    *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
