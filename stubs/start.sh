#!/usr/bin/env bash
# Starts the stand-ins on this machine (see README): PostgreSQL (Debian's cluster), the SQL Server
# stand-in (stubs/SqlServer) and the ordering platform stand-in (stubs/OrderPlatform). Creates the
# role and database named in src/ServerDetail.txt and src/ServerName.txt and, for a new database,
# loads db/schema.sql and db/settings.sql through the SQL Server stand-in. Safe to run again.
#   stubs/start.sh          start what is not running
#   stubs/start.sh stop     stop both stand-ins
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run="$top/.data"
mkdir -p "$run"
PLATFORM_PORT=${PLATFORM_PORT:-18080}
PLATFORM_KEY=${PLATFORM_KEY:-platform-key}
INVOICE_KEY=${INVOICE_KEY:-invoice-key}
PLATFORM_DATA=${PLATFORM_DATA:-$run/platform}
sql_port=$(sed -n '1s/.*,//p' "$top/src/ServerName.txt" | tr -d '\r')
database=$(sed -n 2p "$top/src/ServerName.txt" | tr -d '\r')
db_user=$(sed -n 1p "$top/src/ServerDetail.txt" | tr -d '\r')
db_password=$(sed -n 2p "$top/src/ServerDetail.txt" | tr -d '\r')
sqlserver="$top/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"
platform="$top/stubs/OrderPlatform/bin/Debug/net10.0/OrderPlatform.dll"

stop() {
  for name in sqlserver platform; do
    if [ -f "$run/$name.pid" ]; then kill "$(cat "$run/$name.pid")" 2>/dev/null || true; rm -f "$run/$name.pid"; fi
  done
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi

running() { [ -f "$run/$1.pid" ] && kill -0 "$(cat "$run/$1.pid")" 2>/dev/null; }
wait_port() {
  for _ in $(seq 1 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done
  echo "nothing answers on port $1" >&2; return 1
}
psql_super() { su postgres -c "PGOPTIONS=--client-min-messages=warning psql -X -q -v ON_ERROR_STOP=1 $*"; }

[ -f "$sqlserver" ] && [ -f "$platform" ] || dotnet build "$top/DalvaTix.sln" -v q -nologo >/dev/null

# PostgreSQL: Debian's cluster, with what the T-SQL translation needs in template1.
cluster=$(pg_lsclusters -h | head -n 1 | awk '{print $1, $2}')
if [ -z "$cluster" ]; then pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main >/dev/null; cluster=$(pg_lsclusters -h | head -n 1 | awk '{print $1, $2}'); fi
pg_ctlcluster $cluster status >/dev/null 2>&1 || pg_ctlcluster $cluster start
pg_port=$(pg_lsclusters -h | head -n 1 | awk '{print $3}')
psql_super "-p $pg_port -d template1" < "$top/stubs/SqlServer/pg_setup.sql"
psql_super "-p $pg_port -d postgres -c \"DO \\\$\\\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$db_user') THEN CREATE ROLE \\\"$db_user\\\" LOGIN CREATEDB PASSWORD '$db_password'; END IF; END \\\$\\\$\""
new_database=no
if [ -z "$(psql_super "-p $pg_port -d postgres -Atc \"SELECT 1 FROM pg_database WHERE datname = lower('$database')\"")" ]; then
  psql_super "-p $pg_port -d postgres -c \"CREATE DATABASE \\\"${database,,}\\\" OWNER \\\"$db_user\\\"\""
  new_database=yes
fi
psql_super "-p $pg_port -d ${database,,}" < "$top/stubs/SqlServer/pg_setup.sql"

if ! running sqlserver; then
  nohup dotnet "$sqlserver" --port "$sql_port" --pg-host 127.0.0.1 --pg-port "$pg_port" > "$run/sqlserver.log" 2>&1 &
  echo $! > "$run/sqlserver.pid"
fi
if ! running platform; then
  nohup dotnet "$platform" --port "$PLATFORM_PORT" --api-key "$PLATFORM_KEY" --invoice-key "$INVOICE_KEY" --data "$PLATFORM_DATA" > "$run/platform.log" 2>&1 &
  echo $! > "$run/platform.pid"
fi
wait_port "$sql_port"
wait_port "$PLATFORM_PORT"

if [ "$new_database" = yes ]; then
  for file in "$top/db/schema.sql" "$top/db/settings.sql"; do
    dotnet "$sqlserver" --exec "$file" --database "$database" --user "$db_user" --password "$db_password" --pg-host 127.0.0.1 --pg-port "$pg_port"
  done
fi
echo "stand-ins up: SQL Server on 127.0.0.1:$sql_port (database $database), ordering platform on 127.0.0.1:$PLATFORM_PORT"
