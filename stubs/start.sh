#!/bin/bash
# Starts the local stand-ins for what TordaNia reaches on Windows and on the internet: puts the
# xray.exe and wininet stand-ins beside TordaNia.exe, makes Mono's
# registry key for the proxy settings, a test CA (installed into the system store) with a
# certificate for the check hosts, nginx answering 204 for them, one v2ray "VPN server" per server
# of the seed (the dead one excepted) and the backend stand-in. Safe to run again: what runs is kept.
# Usage: stubs/start.sh [FOLDER_OF_TordaNia.exe]   then: . "$RUN_DIR/env"   (stop: stubs/stop.sh)
# Env: TORDANIA_RUN_DIR (/tmp/tordania-stubs), TORDANIA_API_PORT (18080), TORDANIA_HTTPS_PORT (443),
#      TORDANIA_SEED (stubs/api/seed.json).
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"
REPO="$(dirname "$STUBS")"
APP="${1:-$REPO/src/bin/Debug/net48}"
RUN="${TORDANIA_RUN_DIR:-/tmp/tordania-stubs}"
API_PORT="${TORDANIA_API_PORT:-18080}"
HTTPS_PORT="${TORDANIA_HTTPS_PORT:-443}"
API_RELAY_PORT=$((API_PORT + 1))   # nginx hands this on to the backend (the API behind a node, below)
SEED="${TORDANIA_SEED:-$STUBS/api/seed.json}"
DEAD_PORT=21099   # the seed's dead server: nothing may listen there
mkdir -p "$RUN"/{ca,nginx/tmp,v2ray,api}

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
# running PIDFILE WORD: the pid in PIDFILE lives (a zombie has no command line) and its command
# line contains WORD
running() { [ -f "$1" ] && grep -qa -- "$2" "/proc/$(cat "$1")/cmdline" 2>/dev/null; }
wait_up() { # NAME PORT PIDFILE LOG
  for _ in $(seq 150); do
    up "$2" && return 0
    # died: gone or a zombie (its command line can read empty while it still execs, so not that)
    if [ -f "$3" ] && ! grep -qs '^State:[^Z]*$' "/proc/$(cat "$3")/status"; then break; fi
    sleep 0.1
  done
  echo "start.sh: $1 did not come up on port $2; log $4:" >&2; tail -n 20 "$4" >&2 || true; exit 1
}
free_or_die() { if up "$1"; then echo "start.sh: port $1 ($2) is taken by another program" >&2; exit 1; fi; }

# 1. Stand-ins beside the exe and the registry key Windows always has.
if [ -f "$APP/TordaNia.exe" ]; then
  gcc -shared -fPIC -O2 -o "$APP/libwininet.so" "$STUBS/wininet/wininet.c"
  cp "$STUBS/xray/xray.exe" "$APP/xray.exe"; chmod +x "$APP/xray.exe"
else
  echo "start.sh: no TordaNia.exe in $APP (build src first); stand-ins not copied" >&2
fi
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings"

# 2. Test CA and the check hosts' certificate, trusted system-wide (update-ca-certificates runs
#    Mono's cert-sync too). Both are valid from 2000 to 2049, so a clock set to any day of a run
#    accepts them; certificates of an older start.sh (valid from when they were made) are made anew.
CA="$RUN/ca"
if [ "$(openssl x509 -in "$CA/site.crt" -noout -startdate -dateopt iso_8601 2>/dev/null)" != "notBefore=2000-01-01 00:00:00Z" ]; then
  rm -f "$CA"/*; touch "$CA/index.txt"; echo 01 > "$CA/serial"
  printf '[ca]\ndefault_ca=test\n[test]\ndatabase=%s\nnew_certs_dir=%s\nserial=%s\ndefault_md=sha256\npolicy=any\ncopy_extensions=copy\n[any]\ncommonName=supplied\n' \
    "$CA/index.txt" "$CA" "$CA/serial" > "$CA/ca.cnf"
  sign() { openssl ca -batch -notext -config "$CA/ca.cnf" -startdate 20000101000000Z -enddate 20491231235959Z "$@" 2>/dev/null; }
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=TordaNia Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$CA/ca.key" -out "$CA/ca.csr" 2>/dev/null
  sign -selfsign -keyfile "$CA/ca.key" -in "$CA/ca.csr" -out "$CA/ca.crt"
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=www.gstatic.com" \
    -addext "subjectAltName=DNS:www.gstatic.com,DNS:cp.cloudflare.com" -addext "extendedKeyUsage=serverAuth" \
    -addext "basicConstraints=CA:FALSE" -keyout "$CA/site.key" -out "$CA/site.csr" 2>/dev/null
  sign -cert "$CA/ca.crt" -keyfile "$CA/ca.key" -in "$CA/site.csr" -out "$CA/site.crt"
  NEW_CERTS=1
fi
TRUSTED=/usr/local/share/ca-certificates/tordania-test-ca.crt
if ! cmp -s "$CA/ca.crt" "$TRUSTED"; then
  # Twice: where an earlier test CA was trusted, Mono's cert-sync adds the new one under the same
  # file name and then removes the old one from there; the second run adds it back.
  cp "$CA/ca.crt" "$TRUSTED"; update-ca-certificates >/dev/null 2>&1; update-ca-certificates >/dev/null 2>&1
fi

# 3. nginx on 127.0.0.1:HTTPS_PORT: any path of the check hosts answers 204.
N="$RUN/nginx"
if ! running "$N/nginx.pid" nginx; then
  free_or_die "$HTTPS_PORT" nginx
  cat > "$N/nginx.conf" <<EOF
worker_processes 1;
pid $N/nginx.pid;
error_log $N/error.log;
events { worker_connections 256; }
http {
  access_log $N/access.log;
  client_body_temp_path $N/tmp/body; proxy_temp_path $N/tmp/proxy; fastcgi_temp_path $N/tmp/fastcgi;
  uwsgi_temp_path $N/tmp/uwsgi; scgi_temp_path $N/tmp/scgi;
  server {
    listen 127.0.0.1:$HTTPS_PORT ssl;
    server_name www.gstatic.com cp.cloudflare.com;
    ssl_certificate $CA/site.crt; ssl_certificate_key $CA/site.key;
    location / { return 204; }
  }
  # The API as the VPN servers reach http://api.tordania.test (a name this machine can't resolve):
  # proxy_pass sends the Host the backend listens for.
  server { listen 127.0.0.1:$API_RELAY_PORT; location / { proxy_pass http://127.0.0.1:$API_PORT; } }
}
EOF
  rm -f "$N/nginx.pid"; nginx -e "$N/error.log" -c "$N/nginx.conf"
  wait_up nginx "$HTTPS_PORT" "$N/nginx.pid" "$N/error.log"
elif [ -n "${NEW_CERTS:-}" ]; then
  nginx -e "$N/error.log" -c "$N/nginx.conf" -s reload   # the running nginx takes the new certificate
fi

# 4. The "VPN servers": v2ray with the seed's socks/vmess inbound. Traffic for loopback addresses
#    (the backend, for the subscription fetched through a node) goes out as is; everything else is
#    redirected to the nginx above, except api.tordania.test (the API reachable only through a node),
#    which goes to nginx's API relay.
V="$RUN/v2ray"
[ -f "$SEED" ] || { echo "start.sh: seed $SEED not found" >&2; exit 1; }
jq -c '.servers[]' "$SEED" | while read -r s; do
  port=$(jq -r .port <<<"$s"); proto=$(jq -r .protocol <<<"$s")
  [ "$port" = "$DEAD_PORT" ] && continue
  running "$V/$port.pid" "$V/$port.json" && continue
  free_or_die "$port" "v2ray $proto"
  jq -n --argjson s "$s" --arg nginx "127.0.0.1:$HTTPS_PORT" --arg api "127.0.0.1:$API_RELAY_PORT" '{
    log: {loglevel: "warning"},
    inbounds: [{listen: "127.0.0.1", port: $s.port, protocol: $s.protocol,
      settings: (if $s.protocol == "vmess" then {clients: [{id: $s.id, alterId: 0}]} else {auth: "noauth", udp: true} end)}],
    outbounds: [{tag: "to-nginx", protocol: "freedom", settings: {redirect: $nginx}},
                {tag: "direct", protocol: "freedom", settings: {}},
                {tag: "to-api", protocol: "freedom", settings: {redirect: $api}}],
    routing: {rules: [{type: "field", ip: ["127.0.0.0/8"], outboundTag: "direct"},
                      {type: "field", domain: ["full:api.tordania.test"], outboundTag: "to-api"}]}}' > "$V/$port.json"
  setsid v2ray -config "$V/$port.json" > "$V/$port.log" 2>&1 < /dev/null &
  echo $! > "$V/$port.pid"
  wait_up "v2ray $proto" "$port" "$V/$port.pid" "$V/$port.log"
done

# 5. The backend stand-in, built from a copy of stubs/api so the repo gets no bin/obj.
A="$RUN/api"
if ! running "$A/api.pid" "$A/"; then
  free_or_die "$API_PORT" backend
  proj=$(ls "$STUBS"/api/*.csproj | head -n 1); name=$(basename "$proj" .csproj)
  if [ ! -f "$A/out/$name.dll" ] || [ -n "$(find "$STUBS/api" -path '*/obj' -prune -o -path '*/bin' -prune -o -type f -newer "$A/out/$name.dll" -print)" ]; then
    rm -rf "$A/src"; mkdir -p "$A/src"
    tar -C "$STUBS/api" --exclude=./bin --exclude=./obj -cf - . | tar -C "$A/src" -xf -
    dotnet build "$A/src/$name.csproj" -nologo -v q -o "$A/out" > "$A/build.log" 2>&1 \
      || { echo "start.sh: backend build failed, see $A/build.log" >&2; tail -n 20 "$A/build.log" >&2; exit 1; }
  fi
  setsid dotnet "$A/out/$name.dll" "$API_PORT" "$SEED" > "$A/api.log" 2>&1 < /dev/null &
  echo $! > "$A/api.pid"
  wait_up backend "$API_PORT" "$A/api.pid" "$A/api.log"
fi

cat > "$RUN/env" <<EOF
export TORDANIA_RUN_DIR="$RUN"
export TORDANIA_API_URL=http://127.0.0.1:$API_PORT
export TORDANIA_CMD_LOG="$RUN/cmd.log"
export TORDANIA_NODE_ONLY_API_URL=http://api.tordania.test:$API_RELAY_PORT
case ":\$PATH:" in *":$STUBS/bin:"*) ;; *) export PATH="$STUBS/bin:\$PATH" ;; esac
EOF
echo "stand-ins up (run dir $RUN). Before running the app: . $RUN/env"; cat "$RUN/env"
