#!/usr/bin/env bash
# Starts the stand-ins: the Windows desktop (libuser32.so and HKCU\Control Panel\Desktop in Mono's registry)
# and the central server with the store relay (server.py), over HTTPS on 127.0.0.1:${PORT:-8443}, with a
# self-signed certificate for localhost that Mono trusts. Programs run against it need
# LD_LIBRARY_PATH=<this folder>/desktop to find the desktop stand-in.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8443}
gcc -shared -fPIC -o "$here/desktop/libuser32.so" "$here/desktop/user32.c"
mkdir -p "$HOME/.mono/registry/CurrentUser/control panel/desktop"
if [ ! -f "$here/localhost.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$here/localhost.key" -out "$here/localhost.pem" 2>/dev/null
fi
# Mono's store keeps one certificate a subject: drop an older localhost one before trusting this one.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$here/localhost.pem").0"
cert-sync --user "$here/localhost.pem" >/dev/null
pkill -f "server.py $port " || true
nohup python3 "$here/server.py" "$port" "$here/localhost.pem" "$here/localhost.key" >"$here/server.log" 2>&1 &
for i in $(seq 50); do
  curl -sfk "https://localhost:$port/api/client/stores" >/dev/null && break
  sleep 0.2
done
echo "central server and store relay: https://localhost:$port"
