#!/usr/bin/env bash
# Starts the launcher on a laid-out game folder (stubs/layout.sh) with the patch and report
# server stand-ins on 127.0.0.1, under xvfb-run when there is no display.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
export RUN=${RUN:-$top/.run} PATCH_PORT=${PATCH_PORT:-8080} REPORT_PORT=${REPORT_PORT:-8081}
bash "$top/stubs/layout.sh"
python3 "$top/stubs/patchserver/patchserver.py" --data "$RUN/patchdata" --out "$RUN/patchserver" --port "$PATCH_PORT" --client 1.0.0.1 &
patch=$!
python3 "$top/stubs/reportserver/reportserver.py" --store "$RUN/reports" --port "$REPORT_PORT" &
report=$!
trap 'kill $patch $report 2>/dev/null' EXIT
sleep 1
cd "$RUN/game"
if [ -z "${DISPLAY:-}" ]; then
  # An own Xvfb, not xvfb-run: the self-patch restarts the launcher, and the display must outlive the first process.
  Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$RUN/display" 2>/dev/null &
  xvfb=$!
  trap 'kill $patch $report $xvfb 2>/dev/null' EXIT
  while [ ! -s "$RUN/display" ]; do sleep 0.2; done
  export DISPLAY=:$(cat "$RUN/display")
fi
mono Launcher/CYREVIALauncher.exe "$@"
# The launcher may have restarted itself (self-patch): wait for every launcher process, and for the
# report windows (BugReport.exe) that the launchers of this game folder started, which send to the stand-in.
while grep -qsF -e CYREVIALauncher.exe -e "$(pwd -P)/Launcher/BugReport.exe" /proc/[0-9]*/cmdline; do sleep 1; done
