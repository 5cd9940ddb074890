#!/usr/bin/env bash
# Starts the report server stand-in on 127.0.0.1 and BugReport.exe with sample arguments (a log
# holding "=== Critical error: ===" and a callstack, one more file), under Xvfb when there is no display.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
RUN=${RUN:-$top/.run} REPORT_PORT=${REPORT_PORT:-8081}
dotnet build -nologo -v q "$top/BugReport/BugReport.csproj" >/dev/null
mkdir -p "$RUN/bugreport"
cp -r "$top/BugReport/bin/Debug/net48/." "$RUN/bugreport/"
cd "$RUN/bugreport"
printf 'Game started\n=== Critical error: ===\nat CYREVIAGame.World.Tick()\nat CYREVIAGame.Main()\n' > game.log
echo "sample attachment" > extra.txt
python3 "$top/stubs/reportserver/reportserver.py" --store "$RUN/reports" --port "$REPORT_PORT" &
report=$!
trap 'kill $report 2>/dev/null' EXIT
sleep 1
args=(-url "http://127.0.0.1:$REPORT_PORT/report" -type crash -summary "Sample crash" -log game.log -file extra.txt "$@")
if [ -n "${DISPLAY:-}" ]; then mono BugReport.exe "${args[@]}"; else xvfb-run -a mono BugReport.exe "${args[@]}"; fi
