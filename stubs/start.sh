#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds it and them, publishes a stand-in release (the
# stand-in client and a fileindex.msf) into stubs/out/feed, serves that on 127.0.0.1 and opens the
# window with ORIGINS_FEED pointing there.
# usage: stubs/start.sh [SEQUENCE [open|preload]]; FEED_PORT sets the port (8640).
set -eu
cd "$(dirname "$0")/.."
sequence=${1:-1} mode=${2:-open} port=${FEED_PORT:-8640}
for project in src stubs/Publisher stubs/Client; do dotnet build -nologo -v q "$project"; done
rm -rf stubs/out && mkdir -p stubs/out/game
cp stubs/Client/bin/Debug/net48/Raiderz_mc.exe stubs/out/game/
echo "stand-in file index" > stubs/out/game/fileindex.msf
realm=; [ "$mode" = open ] && realm="realm.game-service.example 7404"
mono stubs/Publisher/bin/Debug/net48/Publisher.exe stubs/out/game stubs/out/feed "$sequence" "$mode" $realm
python3 -m http.server "$port" --bind 127.0.0.1 --directory stubs/out/feed >/dev/null 2>&1 &
trap "kill $!" EXIT
ORIGINS_FEED=http://127.0.0.1:$port mono src/bin/Debug/net48/OriginsInstaller.exe
