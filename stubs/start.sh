#!/usr/bin/env bash
# Starts the launcher against the stand-in for the game's site and download storage (site.py),
# serving stubs/site or the folder given as the argument.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
folder=$(cd "${1:-$here/site}" && pwd)
cert=$here/cert
if [ ! -f "$cert/site.pem" ]; then
  mkdir -p "$cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Pirates stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:game-site.example,DNS:storage.example" \
    -keyout "$cert/site.key" -out "$cert/site.pem" 2>/dev/null
fi
cert-sync --quiet --user "$cert/site.pem"
exe=$root/bin/Release/net48/PiratesLauncher.exe
[ -f "$exe" ] || (cd "$root" && dotnet build -c Release)
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$here/site.py" "$port" "$folder" "$cert/site.pem" "$cert/site.key" &
site=$!
trap 'kill $site 2>/dev/null' EXIT
sleep 0.5
http_proxy=http://127.0.0.1:$port MONO_IOMAP=all PATH=$here/bin:$PATH mono "$exe"
