#!/usr/bin/env bash
# Runs a command against stubs/pretok_server.py, the stand-in for the sign-in service and the Pretok
# orders API, on this machine: a throwaway certificate for both names, trusted for Mono in a private
# HOME, the server on 127.0.0.1:443, and the command in its own mount namespace whose /etc/hosts maps
# auth-project.example and orders-data.example to 127.0.0.1. Needs root. Usage: stubs/run.sh <command…>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
server=
trap '[ -n "$server" ] && kill "$server" 2>/dev/null; rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=auth-project.example" \
  -addext "subjectAltName=DNS:auth-project.example,DNS:orders-data.example" \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
export HOME="$work/home"
unset XDG_CONFIG_HOME
mkdir -p "$HOME"
cert-sync --quiet --user "$work/cert.pem"
python3 "$here/pretok_server.py" "$work/cert.pem" "$work/key.pem" > "$work/server.log" 2>&1 &
server=$!
for _ in $(seq 50); do grep -q ready "$work/server.log" && break; sleep 0.1; done
grep -q ready "$work/server.log" || { cat "$work/server.log" >&2; exit 1; }
printf '127.0.0.1 localhost\n127.0.0.1 auth-project.example orders-data.example\n' > "$work/hosts"
unshare -m sh -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$work/hosts" "$@"
