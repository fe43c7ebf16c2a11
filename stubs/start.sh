#!/usr/bin/env bash
# Starts the program on this machine against the stand-ins: the fleet stand-in on 127.0.0.1:5080,
# the llama-server stand-in placed where the program finds an installed compute module, and the
# browser stand-in for the sign-in. Arguments go to the program (for example --status).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/Fleet/Fleet.csproj -v q -nologo
dotnet build stubs/LlamaServer/LlamaServer.csproj -v q -nologo
module="${XDG_DATA_HOME:-$HOME/.local/share}/briraro-connector/modules/llama-b12359"
mkdir -p "$module"
printf '#!/bin/sh\nexec dotnet "%s" "$@"\n' "$PWD/stubs/LlamaServer/bin/Debug/net10.0/LlamaServer.dll" > "$module/llama-server"
chmod +x "$module/llama-server"
export FLEET_URL=http://127.0.0.1:5080 BRIRARO_FLEET_URL=http://127.0.0.1:5080 BROWSER="$PWD/stubs/browser"
dotnet stubs/Fleet/bin/Debug/net10.0/Fleet.dll &
fleet=$!
trap 'kill $fleet' EXIT
xvfb-run -a dotnet run --project 003_BRIRAROConnector -- "$@"
