#!/usr/bin/env bash
# Portable linux-x64 installs and update packages of the program, as the update code expects them:
# a self-contained publish with the briraro-package.json marker (product, platform, version,
# updateMode portable) beside the executable.
#   packaging/portable.sh VERSION DIR      publishes VERSION into DIR/BRIRARO.Connector-VERSION
#   packaging/portable.sh --zip FOLDER DIR packs a published folder as DIR/briraro-connector-VERSION-linux-x64.zip
set -euo pipefail
if [ "$1" = --zip ]; then
  folder=$(realpath "$2"); out=$(realpath -m "$3")
  version=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["version"])' "$folder/briraro-package.json")
  mkdir -p "$out"
  # Python's zipfile keeps the Unix modes, so the executable stays executable.
  (cd "$folder" && python3 -m zipfile -c "$out/briraro-connector-$version-linux-x64.zip" *)
  exit 0
fi
version=$1; target=$(realpath -m "$2/BRIRARO.Connector-$1")
cd "$(dirname "$0")/.."
dotnet publish BRIRARO.Connector/BRIRARO.Connector.csproj -c Release -r linux-x64 --self-contained -p:Version="$version" -o "$target" -v q -nologo
printf '{"product":"briraro-connector","platform":"linux-x64","version":"%s","updateMode":"portable"}\n' "$version" > "$target/briraro-package.json"
