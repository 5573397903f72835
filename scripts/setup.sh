#!/usr/bin/env bash
# Installs what the build, the tests and the example need, only when it is absent.
set -euo pipefail
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
command -v osslsigncode >/dev/null || need+=(osslsigncode)
command -v xmlsec1 >/dev/null || need+=(xmlsec1)
command -v cert-sync >/dev/null || need+=(ca-certificates-mono)
command -v openssl >/dev/null || need+=(openssl)
command -v gcc >/dev/null || need+=(gcc)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
# ToolsInet looks these names up before it downloads anything; no other name is added.
for name in www.vendor.example download.evritra.com; do
  grep -qE "[[:space:]]$name([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
