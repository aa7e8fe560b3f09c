#!/usr/bin/env bash
# Serves the app on 127.0.0.1:$PORT: the SQL Server stand-in (stubs/SqlServer), Mono's
# fastcgi-mono-server4 with application root src/, and nginx in front. Ctrl-C or SIGTERM stops all.
# Settings: PORT (8080), FASTCGI_PORT (9000), DB_FILE (run/MobileServices.db); the database port is in src/Web.config.
set -eu
cd "$(dirname "$0")"
top=$(pwd)
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
run=$top/run
DB_FILE=${DB_FILE:-$run/MobileServices.db}
mkdir -p "$run"/body
chmod 777 "$run"/body
export MONO_IOMAP=all

dotnet build -v q -nologo src/MobileServices.csproj >/dev/null
dotnet build -v q -nologo stubs/SqlServer >/dev/null

DB_PORT=$(sed -n 's/.*Data Source=[^,;]*,\([0-9]*\).*/\1/p' src/Web.config)
for port in "$DB_PORT" "$PORT" "$FASTCGI_PORT"; do
    if ss -Hltn "sport = :$port" | grep -q .; then
        echo "start.sh: port $port is in use" >&2
        exit 1
    fi
done

pids=()
stop()
{
    trap - EXIT INT TERM
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 0' INT TERM

wait_port()
{
    for _ in $(seq 1 120); do
        ss -Hltn "sport = :$1" | grep -q . && return 0
        sleep 0.5
    done
    echo "start.sh: nothing listens on port $1" >&2
    exit 1
}

dotnet stubs/SqlServer/bin/SqlServer.dll src/Web.config "$DB_FILE" src/App_Data/Schema.sql &
pids+=($!)
wait_port "$DB_PORT"

fastcgi-mono-server4 /applications=/:"$top/src" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" /printlog=false &
pids+=($!)
wait_port "$FASTCGI_PORT"

sed -e "s|__RUN__|$run|g" -e "s|__ROOT__|$top/src|g" -e "s|__PORT__|$PORT|g" -e "s|__FASTCGI_PORT__|$FASTCGI_PORT|g" nginx.conf > "$run/nginx.conf"
nginx -p "$run" -c "$run/nginx.conf" &
pids+=($!)
wait_port "$PORT"
echo "Serving on http://127.0.0.1:$PORT/"
wait -n
