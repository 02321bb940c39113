#!/usr/bin/env bash
# Builds and starts the stand-in for the TorriTec server (development and tests only) in the background on
# 127.0.0.1, then waits until it answers. Re-runnable: an instance this script started before is stopped first.
#   TORRITEC_STANDIN_PORT      port (default 5080)
#   TORRITEC_STANDIN_DIR       work folder for build output, log and pid (default $TMPDIR/torritec-server-standin)
#   TORRITEC_STANDIN_RELEASES  releases folder served at /releases (default <work folder>/releases)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${TORRITEC_STANDIN_PORT:-5080}"
work="${TORRITEC_STANDIN_DIR:-${TMPDIR:-/tmp}/torritec-server-standin}"
releases="${TORRITEC_STANDIN_RELEASES:-$work/releases}"
mkdir -p "$work" "$releases"

if [ -f "$work/pid" ]; then
  old="$(cat "$work/pid")"
  if kill -0 "$old" 2>/dev/null; then
    kill "$old"
    for _ in $(seq 50); do kill -0 "$old" 2>/dev/null || break; sleep 0.1; done
  fi
  rm -f "$work/pid"
fi

dotnet build "$here/TorriTecServerStandIn/TorriTecServerStandIn.csproj" -c Release -nologo -v q \
  --artifacts-path "$work/artifacts" >"$work/build.log" 2>&1 || { cat "$work/build.log"; exit 1; }

url="http://127.0.0.1:$port"
nohup dotnet "$work/artifacts/bin/TorriTecServerStandIn/release/TorriTecServerStandIn.dll" \
  --urls "$url" --panel "$url/panel" --releases "$releases" >"$work/standin.log" 2>&1 &
echo $! >"$work/pid"

for _ in $(seq 150); do
  if curl -s -o /dev/null "$url/admin/status"; then
    echo "TorriTec server stand-in on $url (pid $(cat "$work/pid"), releases $releases, log $work/standin.log)"
    exit 0
  fi
  kill -0 "$(cat "$work/pid")" 2>/dev/null || break
  sleep 0.2
done
echo "TorriTec server stand-in did not start; log:" >&2
cat "$work/standin.log" >&2
exit 1
