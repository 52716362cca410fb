#!/usr/bin/env bash
# Builds the service and its stand-ins and runs the tests on a clean checkout (Debian, as root).
set -euo pipefail
cd "$(dirname "$0")"
if [ "$(id -u)" = 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libgdiplus libgtk-3-0 gcc \
    cups cups-client libcups2-dev ghostscript libjpeg-dev >/dev/null
  # The stand-in photo printer: a CUPS queue whose backend keeps each job in a file.
  install -m 755 stubs/cups/keep /usr/lib/cups/backend/keep
  pgrep -x cupsd >/dev/null || cupsd
  for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
  mkdir -p /tmp/quabetro-print && chmod 1777 /tmp/quabetro-print
  lpadmin -p Quabetro-Test -E -v keep:/tmp/quabetro-print -P stubs/cups/photo-printer.ppd 2>/dev/null
fi
stubs/build.sh
without_stand_ins="${LD_LIBRARY_PATH:-}"
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet test Quabetro.Hardware.slnx --filter "Category!=WithoutCanonSdk"
# The Canon module's absence, checked in a run that does not see the stand-in SDK.
LD_LIBRARY_PATH="$without_stand_ins" dotnet test Quabetro.Hardware.slnx --no-build --filter "Category=WithoutCanonSdk"
