#!/usr/bin/env bash
# Starts the service on 127.0.0.1:5000 with the stand-ins that ./test.sh built in stubs/build.
set -euo pipefail
cd "$(dirname "$0")"
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec dotnet run --project src/Quabetro.Hardware.csproj -- --urls http://127.0.0.1:5000 "$@"
