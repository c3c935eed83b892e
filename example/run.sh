#!/usr/bin/env bash
# Starts the GoodGame.ru API stand-in on 127.0.0.1 with a copy of its sample data, points the
# SDK stand-in at it and runs the example host. Arguments go to the example: [login] [USERNAME]
set -eu
cd "$(dirname "$0")/.."
port=${PORT:-8750}
data=${DATA:-$(mktemp --suffix=.json)}
[ -s "$data" ] || cp stubs/Api/sample-data.json "$data"
mono stubs/Api/bin/Debug/net48/GoodGameApi.exe "$data" "$port" &
trap 'kill $!' EXIT
sleep 1
echo "Data file (change a channel's viewers here while streaming): $data"
STREAMSDK_URL_MAP="https://goodgame.ru=http://127.0.0.1:$port" mono example/bin/Debug/net48/Example.exe "$@"
