#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb, Python 3, OpenSSL), starts the stand-in servers, builds and runs the tests.
set -eu
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete ca-certificates-mono)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v python3 >/dev/null || need+=(python3)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"; fi
stubs/devportal/start
xvfb-run -a dotnet test tests/SydaLio.Tests.csproj
