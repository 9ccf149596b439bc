#!/usr/bin/env bash
# Starts the alert-service stand-in (stubs/relay) on https://127.0.0.1:$RELAY_PORT (default 5443).
# On first use it makes a self-signed certificate for localhost and 127.0.0.1 and adds it to this
# machine's trusted certificates (needs root), so the service's HttpClient accepts it.
# Messages go to $RELAY_OUTBOX (default /tmp/scamescape-relay-outbox.txt) and to the console.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${RELAY_PORT:-5443}"
certs="${RELAY_CERT_DIR:-/tmp/scamescape-relay-cert}"
if [ ! -f "$certs/relay.crt" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$certs/relay.key" -out "$certs/relay.crt" 2>/dev/null
fi
if ! cmp -s "$certs/relay.crt" /usr/local/share/ca-certificates/scamescape-relay.crt; then
  cp "$certs/relay.crt" /usr/local/share/ca-certificates/scamescape-relay.crt
  update-ca-certificates >/dev/null 2>&1
fi
exec dotnet run --project "$here" -- --urls "https://127.0.0.1:$port" \
  --Outbox "${RELAY_OUTBOX:-/tmp/scamescape-relay-outbox.txt}" \
  --Kestrel:Certificates:Default:Path "$certs/relay.crt" --Kestrel:Certificates:Default:KeyPath "$certs/relay.key"
