#!/usr/bin/env bash
# Builds BelvaDor and the stand-ins it talks to, starts the stand-ins, then starts BelvaDor through
# its own executable (RunElevatedAsync relaunches that executable), under a virtual display when
# there is none. The stand-ins stop when BelvaDor exits.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
logs=${BELVADOR_STUB_LOGS:-${TMPDIR:-/tmp}/belvador-stubs}
mkdir -p "$logs"
for project in src/BelvaDor.csproj stubs/host-service/HostService.csproj stubs/server/Server.csproj; do
  dotnet build "$root/$project" -c Release -v q -nologo >&2
done

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
# Waits until a stand-in prints its ready line.
start_stub() {
  local name=$1 ready=$2; shift 2
  "$@" >"$logs/$name.out" 2>"$logs/$name.err" &
  pids+=($!)
  for _ in $(seq 100); do
    grep -q "$ready" "$logs/$name.out" 2>/dev/null && return 0
    kill -0 "${pids[-1]}" 2>/dev/null || break
    sleep 0.1
  done
  echo "$name did not start; see $logs/$name.err" >&2
  exit 1
}
start_stub host-service "ready" "$root/stubs/host-service/bin/Release/net10.0/host-service"

# The server and sign-in stand-in on a free loopback port, its state kept beside the program's.
# Optional: BELVADOR_STUB_USER (the
# account's name), BELVADOR_STUB_TOKEN_LIFETIME (seconds), and BELVADOR_STUB_PACKAGE with
# BELVADOR_STUB_PACKAGE_CODE (a release package it offers, with its version code).
data=${XDG_DATA_HOME:-$HOME/.local/share}
server_args=(--port 0 --state "$data/belvador-stub-server/state.json" --user-name "${BELVADOR_STUB_USER:-Test User}")
[ -n "${BELVADOR_STUB_TOKEN_LIFETIME:-}" ] && server_args+=(--token-lifetime "$BELVADOR_STUB_TOKEN_LIFETIME")
[ -n "${BELVADOR_STUB_PACKAGE:-}" ] && server_args+=(--package "$BELVADOR_STUB_PACKAGE" --package-version-code "${BELVADOR_STUB_PACKAGE_CODE:-2}")
start_stub server "listening on" dotnet "$root/stubs/server/bin/Release/net10.0/BelvaDor.StubServer.dll" "${server_args[@]}"
server=$(grep -o 'http://127.0.0.1:[0-9]*' "$logs/server.out" | head -n 1)
export BELVADOR_SERVER_URL=${BELVADOR_SERVER_URL:-$server}
export BELVADOR_SSO_URL=${BELVADOR_SSO_URL:-$server}
export BELVADOR_RELEASE_URL=${BELVADOR_RELEASE_URL:-$server}
export BELVADOR_MIRROR_URL=${BELVADOR_MIRROR_URL:-$server/updates}
# The system browser's stand-in (xdg-open) comes first.
export PATH="$root/stubs/bin:$PATH"

# The program keeps its session and downloads under the user's data folder, which .NET only
# reports when it exists.
mkdir -p "$data"
app="$root/src/bin/Release/net10.0/BelvaDor"
if [ -n "${DISPLAY:-}" ]; then
  "$app" "$@"
else
  xvfb-run -a -s "-screen 0 1280x800x24" "$app" "$@"
fi
