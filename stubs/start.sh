#!/usr/bin/env bash
# Builds BelvaDor and the stand-ins it talks to, starts the stand-ins, then starts BelvaDor through
# its own executable (RunElevatedAsync relaunches that executable), under a virtual display when
# there is none. The stand-ins stop when BelvaDor exits.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
logs=${BELVADOR_STUB_LOGS:-${TMPDIR:-/tmp}/belvador-stubs}
mkdir -p "$logs"
for project in src/BelvaDor.csproj stubs/host-service/HostService.csproj; do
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

# The program keeps its session and downloads under the user's data folder, which .NET only
# reports when it exists.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"
app="$root/src/bin/Release/net10.0/BelvaDor"
if [ -n "${DISPLAY:-}" ]; then
  "$app" "$@"
else
  xvfb-run -a -s "-screen 0 1280x800x24" "$app" "$@"
fi
