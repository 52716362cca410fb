#!/usr/bin/env bash
# Builds the service and runs its tests on a clean checkout (Debian, as root).
set -euo pipefail
cd "$(dirname "$0")"
if [ "$(id -u)" = 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq libgdiplus libgtk-3-0 >/dev/null
fi
dotnet test Quabetro.Hardware.slnx
