#!/usr/bin/env bash
# RalteNex: builds the site and serves it on 127.0.0.1, or runs the tests against it.
#   ./run.sh start   build, start the SQL Server stand-in, fastcgi-mono-server4 and nginx; Ctrl-C stops them
#   ./run.sh test    build, start all three on a fresh test database, run tests/, stop them
set -e -o pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
WEB_PORT=${WEB_PORT:-8090}
FCGI_PORT=${FCGI_PORT:-9090}
SQL_PORT=${SQL_PORT:-14330}
RUN=$ROOT/.run
export MONO_IOMAP=all
PIDS=()

build() {
    (cd "$ROOT/RalteNex/src" && npm ci --no-audit --no-fund --silent)
    dotnet build "$ROOT/RalteNex/RalteNex.csproj" -nologo -v q
    dotnet build "$ROOT/stubs/SqlServerStandIn/SqlServerStandIn.csproj" -nologo -v q
}

stop() {
    for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done
    [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
    wait 2>/dev/null || true
}

wait_port() {
    for _ in $(seq 1 120); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "port $1 did not open" >&2; return 1
}

# start WEBROOT DBFILE
start() {
    mkdir -p "$RUN"
    dotnet "$ROOT/stubs/SqlServerStandIn/bin/SqlServerStandIn.dll" --port "$SQL_PORT" --db "$2" \
        --schema "$ROOT/RalteNex/db/schema.sql" > "$RUN/sql.log" 2>&1 &
    PIDS+=($!)
    fastcgi-mono-server4 /applications=/:"$1" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
    PIDS+=($!)
    cat > "$RUN/nginx.conf" <<NGINX
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:$WEB_PORT;
        root $1;
        index Default.aspx;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
NGINX
    nginx -c "$RUN/nginx.conf"
    wait_port "$SQL_PORT"; wait_port "$FCGI_PORT"; wait_port "$WEB_PORT"
}

case "$1" in
    start)
        build
        trap stop EXIT INT TERM
        start "$ROOT/RalteNex/src" "${DB_FILE:-$RUN/raltenex.db}"
        echo "RalteNex is at http://127.0.0.1:$WEB_PORT/ (Ctrl-C stops it)"
        wait
        ;;
    test)
        build
        trap stop EXIT INT TERM
        # the tests' sign-in helper goes into a copy of the web root, never into the shipped one
        rm -rf "$RUN/webroot" "$RUN/test.db"; mkdir -p "$RUN"
        cp -r "$ROOT/RalteNex/src" "$RUN/webroot"
        cp "$ROOT"/tests/helpers/*.aspx "$RUN/webroot/"
        start "$RUN/webroot" "$RUN/test.db"
        status=0
        WEB_URL="http://127.0.0.1:$WEB_PORT" SQL_PORT=$SQL_PORT dotnet test "$ROOT/tests/RalteNex.Tests.csproj" -nologo \
            | tee "$RUN/test.log" || status=$?
        sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/tests: \2 passed, \1 failed/p' "$RUN/test.log" | tail -n 1
        exit $status
        ;;
    *) echo "usage: $0 start|test" >&2; exit 2 ;;
esac
