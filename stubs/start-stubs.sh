#!/usr/bin/env bash
# Starts the stand-ins in the background: moto_server as S3 over HTTPS (a self-signed certificate for
# 127.0.0.1, made here) and the Ci API stand-in (built by `dotnet build CiTransfer.sln`).
# Usage: stubs/start-stubs.sh WORKDIR [SEED_FOLDER]
# Writes WORKDIR/env (the variables that point the program at them; `source` it) and WORKDIR/pids
# (stop with stubs/stop-stubs.sh WORKDIR), and prints the env file.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mkdir -p "$1" && cd "$1" && pwd)
seed=${2:-}
configuration=${CONFIGURATION:-Debug}
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
api_port=$(free_port)
s3_port=$(free_port)

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
moto_server -H 127.0.0.1 -p "$s3_port" -c "$work/cert.pem" -k "$work/key.pem" >"$work/moto.log" 2>&1 &
echo $! >"$work/pids"
for _ in $(seq 100); do
  curl -s --cacert "$work/cert.pem" -o /dev/null "https://127.0.0.1:$s3_port/" && break
  sleep 0.2
done

SSL_CERT_FILE="$work/cert.pem" dotnet "$here/CiApiStub/bin/$configuration/net10.0/CiApiStub.dll" \
  --urls "http://127.0.0.1:$api_port" --s3 "https://127.0.0.1:$s3_port" ${seed:+--seed "$seed"} >"$work/stub.log" 2>&1 &
echo $! >>"$work/pids"
for _ in $(seq 100); do
  curl -s -o /dev/null -H "Authorization: Bearer start" "http://127.0.0.1:$api_port/user" && break
  sleep 0.2
done

cat >"$work/env" <<ENV
export CI_API_BASE_URL=http://127.0.0.1:$api_port
export IO_API_BASE_URL=http://127.0.0.1:$api_port
export AWS_ENDPOINT_URL_S3=https://127.0.0.1:$s3_port
export SSL_CERT_FILE=$work/cert.pem
export AWS_EC2_METADATA_DISABLED=true
ENV
cat "$work/env"
