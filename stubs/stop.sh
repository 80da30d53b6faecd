#!/bin/bash
# Stops the stand-ins that stubs/start.sh started (backend, v2ray "VPN servers", nginx), each by the
# process id it wrote, and only while that process still is the one started. Safe to run again.
# The test CA stays installed (start.sh reuses it). Env: TORDANIA_RUN_DIR (/tmp/tordania-stubs).
RUN="${TORDANIA_RUN_DIR:-/tmp/tordania-stubs}"
# ours PID WORD: PID lives (a zombie has no command line) and its command line contains WORD
ours() { grep -qa -- "$2" "/proc/$1/cmdline" 2>/dev/null; }
stopping=()
stop() { # PIDFILE WORD
  [ -f "$1" ] || return 0
  local pid; pid=$(cat "$1")
  if ours "$pid" "$2"; then kill "$pid" 2>/dev/null; stopping+=("$pid" "$2"); fi
  rm -f "$1"
}
stop "$RUN/api/api.pid" "$RUN/api/"
for f in "$RUN"/v2ray/*.pid; do stop "$f" "${f%.pid}.json"; done
stop "$RUN/nginx/nginx.pid" nginx
for _ in $(seq 50); do
  left=0
  for ((i = 0; i < ${#stopping[@]}; i += 2)); do ours "${stopping[i]}" "${stopping[i+1]}" && left=1; done
  [ $left = 0 ] && break
  sleep 0.1
done
for ((i = 0; i < ${#stopping[@]}; i += 2)); do ours "${stopping[i]}" "${stopping[i+1]}" && kill -9 "${stopping[i]}"; done
exit 0
