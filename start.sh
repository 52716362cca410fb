#!/usr/bin/env bash
# Starts the service on 127.0.0.1:5000 with the stand-ins: the spooler and the Canon SDK of stubs/build on the library
# path, Windows Portable Devices (the Nikon and Sony bodies) named by HARDWARE_WPD_STANDIN.
set -euo pipefail
cd "$(dirname "$0")"
stubs/build.sh
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export HARDWARE_WPD_STANDIN="${HARDWARE_WPD_STANDIN:-$PWD/stubs/wpd/bin/Debug/net10.0/Quabetro.Hardware.WpdStandIn.dll}"
exec dotnet run --project src/Quabetro.Hardware.csproj -- --urls http://127.0.0.1:5000 "$@"
