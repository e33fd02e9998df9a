#!/usr/bin/env bash
# Builds the plug-in, the host stand-in and the tests, then runs the tests under Mono.
# The tests stand a socat pseudo-terminal in for the scale: the ptymodem shim (LD_PRELOAD) lets Mono's
# SerialPort open it, and a private mount namespace puts /dev/null over every listed serial port, so that
# no test ever opens this machine's own serial console (see shared/NOTES.md). Needs root.
set -euo pipefail
cd "$(dirname "$0")"

mkdir -p build
gcc -shared -fPIC -o build/ptymodem.so stubs/ptymodem/ptymodem.c -ldl
dotnet build src/WeighingScale.csproj
dotnet build tests/WeighingScale.Tests/WeighingScale.Tests.csproj

unshare -m bash -c '
    set -euo pipefail
    for port in /dev/ttyS* /dev/ttyUSB* /dev/ttyACM*; do
        if [ -e "$port" ]; then mount --bind /dev/null "$port"; fi
    done
    LD_PRELOAD="$PWD/build/ptymodem.so" dotnet test --no-build tests/WeighingScale.Tests/WeighingScale.Tests.csproj
'
