#!/usr/bin/env bash
# Builds everything and runs the tests on this machine: installs Mono and PostgreSQL from Debian's packages when
# missing, starts the two stand-ins of stubs/ (SQL Server over PostgreSQL, the TorriTec server) and runs the xunit
# tests under Mono against them.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for package in mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb postgresql-15 postgresql-contrib; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
bash stubs/sqlserver-standin.sh
export TORRITEC_STANDIN_RELEASES="${TMPDIR:-/tmp}/torlelix-test-releases"
bash stubs/torritec-server-standin.sh
trap 'bash stubs/sqlserver-standin.sh stop; kill "$(cat "${TMPDIR:-/tmp}/torritec-server-standin/pid")" 2>/dev/null || true' EXIT
dotnet build TorleLix.slnx -nologo -v q
TORLELIX_TEST_SQL_SERVER=127.0.0.1,14330 TORLELIX_TEST_SERVER_URL=http://127.0.0.1:5080/ \
    TORLELIX_TEST_RELEASES="$TORRITEC_STANDIN_RELEASES" DISPLAY= \
    dotnet test tests/TorleLix.Tests/TorleLix.Tests.csproj --no-build -nologo
