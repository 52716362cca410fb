#!/usr/bin/env bash
# Builds the stand-ins for the hosts this Linux machine lacks (see README, "Stand-ins"): the spooler and the Canon SDK
# into stubs/build/, Windows Portable Devices into stubs/wpd/bin/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -o build/libwinspool.drv.so winspool/winspool.c -lcups
gcc -shared -fPIC -O2 -o build/EDSDK.dll.so edsdk/edsdk.c -ljpeg -lpthread
dotnet build wpd/Quabetro.Hardware.WpdStandIn.csproj -nologo -v q -clp:ErrorsOnly
