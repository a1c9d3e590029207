#!/usr/bin/env bash
# Stand-in for the till's printers: starts Debian's CUPS (cupsd) and adds three queues whose
# device is a capture backend that writes every job, byte for byte, to its own file in
# $CYLATOR_CAPTURE_DIR/<queue>/ (default /tmp/cylator-printers). The queue names steer the
# bridge's DriverMode Auto: ESC/POS thermal (the default printer), a "LaserJet" that gets the
# Windows-driver engine, and a "TM-U" dot-matrix printer.
set -euo pipefail
capture_dir=${CYLATOR_CAPTURE_DIR:-/tmp/cylator-printers}
backend=/usr/lib/cups/backend/capture

# Called with no arguments a backend lists its device; otherwise it copies the job ($6, or
# standard input) into the folder that its DEVICE_URI names. Mode 0700 makes CUPS run it as root.
cat > "$backend" <<'BACKEND'
#!/bin/sh
[ $# -eq 0 ] && { echo 'direct capture "Unknown" "Capture printer"'; exit 0; }
dir=${DEVICE_URI#capture:}
mkdir -p "$dir" && cat "${6:-/dev/stdin}" > "$dir/job-$1-$(date +%s%N).prn"
BACKEND
chmod 0700 "$backend"

pgrep -x cupsd > /dev/null || cupsd
for _ in $(seq 50); do lpstat -r > /dev/null 2>&1 && break; sleep 0.2; done

for queue in CYLATOR-Thermal-80mm HP-LaserJet-Receipt Epson-TM-U220; do
    mkdir -p "$capture_dir/$queue"
    lpadmin -p "$queue" -E -v "capture:$capture_dir/$queue" -m raw 2> /dev/null
done
lpadmin -d CYLATOR-Thermal-80mm
lpstat -p
