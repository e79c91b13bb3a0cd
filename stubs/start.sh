#!/usr/bin/env bash
# Stand-in for Amazon SQS and S3, not AWS: starts the npm package fauxqs in the background on this
# machine (port FAUXQS_PORT, 4566 by default) with the queues and buckets of init.json, unless it is up.
set -eu
cd "$(dirname "$0")"
url="http://localhost:${FAUXQS_PORT:=4566}/health"
curl -sf "$url" >/dev/null && exit 0
[ -d node_modules/fauxqs ] || npm ci --no-audit --no-fund
FAUXQS_PORT=$FAUXQS_PORT FAUXQS_INIT=${FAUXQS_INIT:-init.json} \
  nohup node node_modules/fauxqs/dist/cli.js >fauxqs.log 2>&1 &
for _ in $(seq 100); do
  curl -sf "$url" >/dev/null && exit 0
  sleep 0.2
done
echo "fauxqs did not answer at $url; see stubs/fauxqs.log" >&2
exit 1
