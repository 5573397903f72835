#!/usr/bin/env bash
# Builds and runs the example program with the stub server, in a run folder of its own, and prints
# what the server recorded.
set -euo pipefail
cd "$(dirname "$0")/.."
top=$(pwd)
scripts/setup.sh
scripts/build.sh
run=$(mktemp -d /tmp/evritra-example-XXXXXX)
source scripts/run-env.sh "$run"
cp -r example/www/. "$STUB_ROOT"
mono "$top/bin/Example.exe" "$TEST_DATA/signed-evritra.dll" "$TEST_DATA/unsigned.dll"
echo "The stub server recorded:"
cat "$STUB_RECORD"
