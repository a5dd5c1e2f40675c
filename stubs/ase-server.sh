#!/usr/bin/env bash
# Stand-in for the Sybase ASE server: starts the local PostgreSQL cluster, makes the login and the
# database, registers an ODBC data source for them (PostgreSQL ODBC driver under unixODBC) and
# loads stubs/ase.sql, which gives the database ASE's catalog. Running it twice does no harm.
# Usage: stubs/ase-server.sh [login [password [database [dsn]]]]   (defaults: sqlm sqlm sqlm sqlm)
set -euo pipefail
login=${1:-sqlm}; password=${2:-sqlm}; database=${3:-sqlm}; dsn=${4:-$database}
here=$(cd "$(dirname "$0")" && pwd)
port=${PGPORT:-5432}

pg_lsclusters -h | grep -q . || pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main >/dev/null
pg_lsclusters -h | while read -r version cluster rest; do pg_ctlcluster "$version" "$cluster" start >/dev/null 2>&1 || true; done
for _ in $(seq 30); do pg_isready -q -h localhost -p "$port" && break; sleep 1; done

as_postgres() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(as_postgres -c "select 1 from pg_roles where rolname = '$login'")" = 1 ] \
  || as_postgres -c "create role \"$login\" login password '$password'"
[ "$(as_postgres -c "select 1 from pg_database where datname = '$database'")" = 1 ] \
  || as_postgres -c "create database \"$database\" owner \"$login\""

PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=$password psql -h localhost -p "$port" -U "$login" -d "$database" -v ON_ERROR_STOP=1 -q \
  -c "alter database \"$database\" set search_path = dbo, ase" -f "$here/ase.sql"

printf '[%s]\nDriver=PostgreSQL Unicode\nServername=localhost\nPort=%s\nDatabase=%s\n' "$dsn" "$port" "$database" > /tmp/sqlm-dsn.ini
touch /etc/odbc.ini && odbcinst -i -s -l -f /tmp/sqlm-dsn.ini >/dev/null
echo "ASE stand-in ready: -S localhost,$port (or -adapter ODBC -S $dsn) -U $login -P $password -D $database"
