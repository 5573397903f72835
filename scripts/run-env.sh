# Sourced with a run folder: a HOME and a registry of its own, the local event log,
# fresh test data, and the stub server as the HTTP proxy, stopped when the calling script exits.
# No MONO_IOMAP (see shared/MONO-NOTES.md).
run=$1
mkdir -p "$run/home" "$run/eventlog" "$run/www" "$run/data" "$run/tmp"
export HOME="$run/home" TMPDIR="$run/tmp"
# As root Mono keeps HKLM beside its machine.config (/etc/mono/registry): a copy of that folder keeps it in the run.
mkdir -p "$run/etc" && cp -r /etc/mono "$run/etc/" && rm -rf "$run/etc/mono/registry"
export MONO_CFG_DIR="$run/etc"
export MONO_EVENTLOG_TYPE="local:$run/eventlog"
export STUB_ROOT="$run/www" STUB_RECORD="$run/posts.jsonl" TEST_DATA="$run/data"
touch "$STUB_RECORD"
"$top/scripts/make-test-data.sh" "$run"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$top/stubs/server/stub_server.py" --port "$port" --root "$STUB_ROOT" --record "$STUB_RECORD" \
  --ca-cert "$TEST_DATA/ca.crt" --ca-key "$TEST_DATA/ca.key" --certs "$run/certs" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
export http_proxy="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port"
for i in $(seq 50); do python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2>/dev/null && break; sleep 0.1; done
# QualityStats keeps its system folder under the current folder (a Windows path is one folder name here).
cd "$run"
