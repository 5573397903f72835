#!/usr/bin/env bash
# Installs what is missing, builds, and runs every test under Mono with the stub server, in a
# run folder of its own (temporary HOME for Mono's registry, local event log, test certificates).
set -euo pipefail
cd "$(dirname "$0")/.."
top=$(pwd)
scripts/setup.sh
scripts/build.sh
pkgs=${NUGET_PACKAGES:-$HOME/.nuget/packages}
runner="$pkgs/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

run=$(mktemp -d /tmp/evritra-test-XXXXXX)
source scripts/run-env.sh "$run"

xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
set +e
"${xvfb[@]}" mono "$runner" "$top/bin/Tests.dll" -noappdomain -parallel none -nologo "$@" 2>&1 | tee "$run/tests.out"
rc=${PIPESTATUS[0]}
set -e
# The closing line in the plain form: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$run/tests.out" | tail -n 1 |
  { read -r total errors failed skipped && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; } || true
exit $rc
