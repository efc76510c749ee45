#!/bin/bash
# Stand-in setup, run as root: makes a local certificate authority and a server certificate for
# solridor.example and your-project-ref.supabase.co with openssl (kept in stubs/run, never
# committed), trusts it on this machine (update-ca-certificates; ca-certificates-mono syncs Mono),
# points both names at 127.0.0.1 in /etc/hosts and starts stubs/server.py on 127.0.0.1:443.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run="$here/run"
mkdir -p "$run"
if [ ! -f "$run/server.pem" ] || [ ! -f /usr/local/share/ca-certificates/solridor-stand-in.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=SOLRIDOR stand-in CA" \
        -keyout "$run/ca.key" -out "$run/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=solridor.example" \
        -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:solridor.example,DNS:your-project-ref.supabase.co\nextendedKeyUsage=serverAuth\n' > "$run/server.ext"
    openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial \
        -days 30 -extfile "$run/server.ext" -out "$run/server.pem" 2>/dev/null
    cp "$run/ca.pem" /usr/local/share/ca-certificates/solridor-stand-in.crt
    update-ca-certificates >/dev/null
fi
grep -q "solridor.example" /etc/hosts || echo "127.0.0.1 solridor.example your-project-ref.supabase.co" >> /etc/hosts
pkill -f "$here/server.py" || true
nohup python3 "$here/server.py" "$run/server.pem" "$run/server.key" > "$run/server.log" 2>&1 &
for i in $(seq 50); do
    python3 -c "import socket; socket.create_connection(('127.0.0.1', 443), 1)" 2>/dev/null && exit 0
    sleep 0.2
done
echo "The stand-in server did not start; see $run/server.log" >&2
exit 1
