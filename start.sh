#!/usr/bin/env bash
# Builds the launcher, starts the stand-in servers and opens the launcher window (under Xvfb when there is no display).
set -eu
cd "$(dirname "$0")"
stubs/devportal/start
dotnet build src/ConnectionSetup/DravilioConnectionSetup.csproj -nologo -v q
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono SydaLio.exe; else exec xvfb-run -a -s "-screen 0 1280x800x24" mono SydaLio.exe; fi
