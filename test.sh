#!/usr/bin/env bash
# Builds everything, starts the service (start.sh) on a new database, runs the tests against it, stops it.
set -eu
cd "$(dirname "$0")"
mkdir -p run
export PORT=${PORT:-8080}
export DB_FILE=$PWD/run/test-$$.db
export SERVICE_URL=http://127.0.0.1:$PORT/
dotnet build -v q -nologo tests/MobileServices.Tests >/dev/null
./start.sh > run/start.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null; rm -f "$DB_FILE"*' EXIT
for _ in $(seq 1 300); do
    grep -q "^Serving on" run/start.log && break
    kill -0 $server 2>/dev/null || { cat run/start.log; exit 1; }
    sleep 1
done
dotnet test tests/MobileServices.Tests --no-build -v q -nologo
