#!/usr/bin/env bash
# The README's start: prepares the stand-ins, starts the download server on https://localhost:8443/ (left
# running for further tries; its pid is in stubs/out/server.pid), and runs LanmeLio.exe as a launch link does.
# Usage: stubs/start.sh [path on the server, default NortaRaCheck.exe]
set -euo pipefail
cd "$(dirname "$0")"
bash prepare.sh
if ! { [ -f out/server.pid ] && kill -0 "$(cat out/server.pid)" 2>/dev/null; }; then
    python3 serve.py out/www 8443 > out/server.log 2>&1 &
    echo $! > out/server.pid
    sleep 1
fi
rid=run-$(date +%H%M%S)
set +e
mono out/app/LanmeLio.exe -u "$(bash make-payload.sh "https://localhost:8443/${1:-NortaRaCheck.exe}")" -r "$rid"
code=$?
echo "exit code $code"
grep "RESULT rid=$rid " "${TMPDIR:-/tmp}/NortaRa/bootstrap.log" | tail -n 1
exit $code
