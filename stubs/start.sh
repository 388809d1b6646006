#!/usr/bin/env bash
# Starts the stand-ins that are servers (see README.md). Safe to run twice: a server whose process
# is still running is left as it is.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$stubs")
run="$stubs/.run"
mkdir -p "$run"

running() { [ -f "$run/$1.pid" ] && kill -0 "$(cat "$run/$1.pid")" 2>/dev/null; }

# The update server: a certificate for its name, trusted for Mono; the name pointed at this
# machine; then the file server on 127.0.0.1:443.
# cert-sync files Mono's trust by subject: a subject of its own for each certificate keeps the
# removal of an older one from taking the new one with it.
if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=updates.vendor.example/OU=stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:updates.vendor.example" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
# A sync that replaces an older certificate has been seen to leave Mono's BTLS store empty; a
# second sync, a no-op otherwise, puts the certificate back.
cert-sync --user "$run/cert.pem" >/dev/null
cert-sync --user "$run/cert.pem" >/dev/null
grep -q "updates.vendor.example" /etc/hosts || echo "127.0.0.1 updates.vendor.example" >> /etc/hosts
if ! running update-server; then
  nohup python3 "$stubs/update-server/server.py" --port 443 --cert "$run/cert.pem" --key "$run/key.pem" \
    "$stubs/update-server/content" "$top/tests/RenneNo.Core.Tests/data/update-server" \
    > "$run/update-server.log" 2>&1 &
  echo $! > "$run/update-server.pid"
fi

# The MongoDB server: a small wire-protocol server on 127.0.0.1:27017, built first and run from a
# copy, so that later builds of the solution don't overwrite the running program.
if ! running mongo-server; then
  dotnet build "$stubs/mongo-server/mongo-server.csproj" -v q -nologo >/dev/null
  rm -rf "$run/mongo-server" && cp -r "$stubs/mongo-server/bin/Debug/net48" "$run/mongo-server"
  nohup mono "$run/mongo-server/mongo-server.exe" 27017 \
    > "$run/mongo-server.log" 2>&1 &
  echo $! > "$run/mongo-server.pid"
fi

# Waits until each server answers.
for port in 443 27017; do
  for i in $(seq 1 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
done
echo "stand-ins started"
