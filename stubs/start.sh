#!/usr/bin/env bash
# Starts the program on this machine against the stand-ins: the fleet stand-in on
# https://127.0.0.1:5443 with a certificate it makes (trusted through SSL_CERT_FILE), the
# llama-server stand-in placed where the program finds an installed compute module, and the
# browser stand-in for the sign-in. Arguments go to the program (for example --status).
# CONNECTOR names another program to start instead, such as a portable install's BRIRARO.Connector;
# FLEET_UPDATES names the folder whose update packages the stand-in offers.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/Fleet/Fleet.csproj -v q -nologo
dotnet build stubs/LlamaServer/LlamaServer.csproj -v q -nologo
module="${XDG_DATA_HOME:-$HOME/.local/share}/briraro-connector/modules/llama-b12359"
mkdir -p "$module"
printf '#!/bin/sh\nexec dotnet "%s" "$@"\n' "$PWD/stubs/LlamaServer/bin/Debug/net10.0/LlamaServer.dll" > "$module/llama-server"
chmod +x "$module/llama-server"
export FLEET_URL=https://127.0.0.1:5443 FLEET_CERT="${TMPDIR:-/tmp}/briraro-fleet.pem"
rm -f "$FLEET_CERT"
dotnet stubs/Fleet/bin/Debug/net10.0/Fleet.dll &
fleet=$!
trap 'kill $fleet' EXIT
until [ -s "$FLEET_CERT" ]; do sleep 0.2; done
export BRIRARO_FLEET_URL="$FLEET_URL" SSL_CERT_FILE="$FLEET_CERT" BROWSER="$PWD/stubs/browser"
if [ -n "${CONNECTOR:-}" ]; then xvfb-run -a "$CONNECTOR" "$@"
else xvfb-run -a dotnet run --project 003_BRIRAROConnector -- "$@"; fi
