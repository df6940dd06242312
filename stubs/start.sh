#!/usr/bin/env bash
# Builds BelvaDor and starts it through its own executable (RunElevatedAsync relaunches that
# executable), under a virtual display when there is none.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
dotnet build "$root/src/BelvaDor.csproj" -c Release -v q -nologo >&2
# The program keeps its session and downloads under the user's data folder, which .NET only
# reports when it exists.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"
app="$root/src/bin/Release/net10.0/BelvaDor"
if [ -n "${DISPLAY:-}" ]; then
  exec "$app" "$@"
fi
exec xvfb-run -a -s "-screen 0 1280x800x24" "$app" "$@"
