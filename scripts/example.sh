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
cp -r "$top/example/www/." "$STUB_ROOT"
# The QualityStats subscription, signed as its publisher would sign it.
qs="$STUB_ROOT/download.vendor.example/enm/qualitystats/config"
mkdir -p "$qs"
xmlsec1 --sign --pkcs12 "$TEST_DATA/evritra.p12" --pwd test --output "$qs/QualityStatsSubscription.xml" "$top/example/QualityStatsSubscription.template.xml"
mono "$top/bin/Example.exe" "$TEST_DATA/signed-evritra.dll" "$TEST_DATA/unsigned.dll"
echo "The stub server recorded:"
cat "$STUB_RECORD"
