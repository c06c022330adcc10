#!/usr/bin/env bash
# Builds the solution and runs every test. The PostgreSQL tests need a server on localhost:
# where none answers, Debian's postgresql package is installed (if missing) and its cluster started.
set -euo pipefail
cd "$(dirname "$0")/.."

export WELREDEX_TEST_PG="${WELREDEX_TEST_PG:-Host=localhost;Username=postgres;Password=postgres}"

if ! pg_isready -h localhost -q 2>/dev/null; then
    if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    fi
    version=$(ls /usr/lib/postgresql | sort -n | tail -1)
    pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
    pg_ctlcluster "$version" main start || true
    for _ in $(seq 30); do pg_isready -h localhost -q && break; sleep 1; done
    runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'"
fi

# dotnet test leaves the WPF client out of its build: build the whole solution first.
dotnet build Welredex.sln
dotnet test Welredex.sln --no-build "$@"
