#!/usr/bin/env bash
# Starts the stand-in for SQL Server (development and tests only), as root: PostgreSQL 15 (installed with apt-get if
# missing), the sample accounting database (re)created from stubs/sample-db/seed.sql, then the TDS stand-in built and
# started in the background on 127.0.0.1; returns once its port accepts connections. Re-runnable: an instance this
# script started before is stopped first. `sqlserver-standin.sh stop` only stops it.
#   SQLSERVER_STANDIN_PORT      port (default 14330)
#   SQLSERVER_STANDIN_DATABASE  database name the agent connects to (default Accounting)
#   SQLSERVER_STANDIN_USER      SQL login (default torlelix)
#   SQLSERVER_STANDIN_PASSWORD  its password (default Sample#Pass1)
#   SQLSERVER_STANDIN_PGDB      PostgreSQL database behind it (default accounting)
#   SQLSERVER_STANDIN_DIR       work folder for build output, log and pid (default $TMPDIR/sqlserver-standin)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${SQLSERVER_STANDIN_PORT:-14330}"
database="${SQLSERVER_STANDIN_DATABASE:-Accounting}"
login="${SQLSERVER_STANDIN_USER:-torlelix}"
password="${SQLSERVER_STANDIN_PASSWORD:-Sample#Pass1}"
pgdb="${SQLSERVER_STANDIN_PGDB:-accounting}"
dir="${SQLSERVER_STANDIN_DIR:-${TMPDIR:-/tmp}/sqlserver-standin}"
role="$(id -un)"
mkdir -p "$dir"

if [ -f "$dir/pid" ]; then
    old="$(cat "$dir/pid")"
    if kill -0 "$old" 2>/dev/null; then
        kill "$old"
        for _ in $(seq 50); do kill -0 "$old" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$dir/pid"
fi
[ "${1:-}" = "stop" ] && exit 0

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15 postgresql-contrib
fi
# A socket lock left by a server that was killed, not stopped, would keep PostgreSQL from starting.
pg_lsclusters -h | grep -q '^15 *main .*online' || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; pg_ctlcluster 15 main start; }
for _ in $(seq 60); do pg_isready -q && break; sleep 0.5; done

# The stand-in connects over the local socket as the role named like this user (peer authentication).
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v role="$role" <<'SQL'
SELECT format('CREATE ROLE %I SUPERUSER LOGIN', :'role') WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'role')
\gexec
SQL
PGOPTIONS='-c client_min_messages=warning' psql -q -d postgres -v ON_ERROR_STOP=1 -v db="$pgdb" <<'SQL'
SELECT format('DROP DATABASE IF EXISTS %I WITH (FORCE)', :'db')
\gexec
SELECT format('CREATE DATABASE %I', :'db')
\gexec
SQL
psql -q -d "$pgdb" -v ON_ERROR_STOP=1 -f "$here/sample-db/seed.sql"

dotnet build "$here/SqlServerStandIn/SqlServerStandIn.csproj" -c Release -o "$dir/bin" -nologo -v q -clp:NoSummary
nohup dotnet "$dir/bin/SqlServerStandIn.dll" --port "$port" --database "$database" --user "$login" \
    --password "$password" --pg "Host=/var/run/postgresql;Username=$role;Database=$pgdb" >"$dir/log" 2>&1 &
echo $! >"$dir/pid"
for _ in $(seq 120); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "SQL Server stand-in: 127.0.0.1,$port database $database login $login (log $dir/log)"
        exit 0
    fi
    kill -0 "$(cat "$dir/pid")" 2>/dev/null || break
    sleep 0.5
done
echo "SQL Server stand-in did not start; its log ($dir/log):" >&2
cat "$dir/log" >&2
exit 1
