#!/usr/bin/env bash
# Builds every part, the example and the tests into bin/, and the native stand-ins beside them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Evritra.sln -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -O2 -o bin/libtvtfilesig64.so stubs/tvtfilesig/tvtfilesig.c
gcc -shared -fPIC -O2 -o bin/libkernel32geo.so stubs/kernel32geo/kernel32geo.c
