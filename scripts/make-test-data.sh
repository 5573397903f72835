#!/usr/bin/env bash
# Test input, made fresh for each run in $1/data: a test CA trusted by Mono in the run's HOME, a
# certificate whose organisation is the name CFileSignedBinaryEvritra checks and one with another
# name, copies of a built assembly signed with each, and an unsigned copy.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
d="$1/data"
cd "$d"
ssl() { openssl "$@" >/dev/null 2>&1; }
ssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Evritra Test CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=keyCertSign,cRLSign" -keyout ca.key -out ca.crt
issue() { # name subject
  ssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$1.key" -out "$1.csr"
  ssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -out "$1.crt"
  ssl pkcs12 -export -in "$1.crt" -inkey "$1.key" -passout pass:test -out "$1.p12" \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
issue evritra "/O=Evritra Information Products (Shenzhen) Co.,Ltd/CN=Evritra"
issue other "/O=Other Company Ltd/CN=Other"
pe="$top/bin/Evritra.TELREVEX.Core.Logging.dll"
cp "$pe" unsigned.dll
for who in evritra other; do
  osslsigncode sign -certs "$who.crt" -key "$who.key" -in "$pe" -out "signed-$who.dll" >/dev/null
done
cert-sync --quiet --user ca.crt >/dev/null
