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
# Its own X server rather than xvfb-run's, so the display outlives the program when an update
# hands over to the helper; -displayfd picks a free display and writes its number once it is up.
display="${TMPDIR:-/tmp}/briraro-display"
rm -f "$display"
Xvfb -displayfd 3 3>"$display" 2>/dev/null &
trap "kill $fleet $!" EXIT
until [ -s "$FLEET_CERT" ] && [ -s "$display" ]; do sleep 0.2; done
export DISPLAY=":$(cat "$display")" BRIRARO_FLEET_URL="$FLEET_URL" SSL_CERT_FILE="$FLEET_CERT" BROWSER="$PWD/stubs/browser"
running_from() { for exe in /proc/[0-9]*/exe; do [[ $(readlink "$exe" 2>/dev/null) == "$1"/* ]] && return; done; return 1; }
if [ -n "${CONNECTOR:-}" ]; then
  status=0; "$CONNECTOR" "$@" || status=$?
  # An update hands over to a helper copy beside the install, which starts the new version (or the
  # old one again after a rollback): the display and the fleet stay up while any of them runs.
  beside=$(dirname "$(dirname "$(realpath "$CONNECTOR")")")
  while running_from "$beside"; do sleep 1; done
  exit $status
else dotnet run --project BRIRARO.Connector -- "$@"; fi
