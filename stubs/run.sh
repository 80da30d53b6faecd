#!/bin/bash
# Runs TordaNia.exe under Mono with the local stand-ins of stubs/start.sh (stopped again after it),
# under xvfb-run when there is no display. Usage: stubs/run.sh [FOLDER_OF_TordaNia.exe] [APP ARGS...]
STUBS="$(cd "$(dirname "$0")" && pwd)"
APP="$(dirname "$STUBS")/src/bin/Debug/net48"
if [ -d "${1:-}" ]; then APP="$1"; shift; fi
"$STUBS/start.sh" "$APP" || exit 1
trap '"$STUBS/stop.sh"' EXIT
. "${TORDANIA_RUN_DIR:-/tmp/tordania-stubs}/env"
# -noreset: an X server that resets when a client leaves refuses connections meanwhile, and Mono's
# Windows Forms can meet that on its first connection and give up.
if [ -n "${DISPLAY:-}" ]; then mono "$APP/TordaNia.exe" "$@"
else xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$APP/TordaNia.exe" "$@"; fi
