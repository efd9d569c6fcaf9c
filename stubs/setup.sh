#!/usr/bin/env bash
# Readies the stand-in for the telemetry center on this machine (as root, safe to run again): a CA
# and a certificate for telemetry.example in stubs/certs (ignored by git), the CA trusted by Mono,
# telemetry.example pointed at 127.0.0.1, and the stand-in built and started on
# https://127.0.0.1:443 unless it already answers.
set -euo pipefail
cd "$(dirname "$0")"
certs="$PWD/certs"
mkdir -p "$certs"
if [ ! -f "$certs/telemetry.crt" ]; then
    # A CA of its own name each time: cert-sync keeps one CA a name, so a new CA under an old name
    # would drop both from Mono's trust store.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Telemetry stand-in CA $(date +%s%N)" -keyout "$certs/ca.key" -out "$certs/ca.crt"
    openssl req -newkey rsa:2048 -nodes -subj "/CN=telemetry.example" -keyout "$certs/telemetry.key" -out "$certs/telemetry.csr"
    openssl x509 -req -in "$certs/telemetry.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 825 \
        -extfile <(echo "subjectAltName=DNS:telemetry.example") -out "$certs/telemetry.crt"
fi
cert-sync --user "$certs/ca.crt"
grep -q "telemetry.example" /etc/hosts || echo "127.0.0.1 telemetry.example" >> /etc/hosts

answers() {
    curl -s -o /dev/null --cacert "$certs/ca.crt" -d "{}" https://telemetry.example/api/index.php
}
if ! answers; then
    dotnet build Telemetry -o Telemetry/bin/out
    nohup dotnet Telemetry/bin/out/Telemetry.dll --urls https://127.0.0.1:443 \
        --Kestrel:Certificates:Default:Path="$certs/telemetry.crt" --Kestrel:Certificates:Default:KeyPath="$certs/telemetry.key" \
        > "$certs/telemetry.log" 2>&1 < /dev/null &
    for i in $(seq 60); do answers && break; sleep 1; done
    answers
fi
echo "telemetry stand-in answers on https://telemetry.example (log: $certs/telemetry.log)"
