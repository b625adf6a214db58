#!/usr/bin/env bash
# Starts the EVMETOR web application on this machine:
#   the SQL Server stand-in (fresh EVMETOR_MST, EVMETOR_XSK and ALBELIX databases from 002_EVMETOR/db),
#   the POS assistant stand-in, the merchant settings file (one MST and one XSK merchant),
#   fastcgi-mono-server4 with 003_EVMETOR/ as the ASP.NET application root, and nginx in front of it.
# Usage: bash start.sh [run folder]   (databases, logs and nginx temp files; default: a new temp folder)
# Ctrl-C stops everything it started.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)

# Ports: nginx = addressPort in 003_EVMETOR/Web.config (the table WebSocket is addressPort+1);
# the FastCGI port is the one 003_EVMETOR/nginx.conf passes to.
HTTP_PORT=18090
WS_PORT=18091
FCGI_PORT=18092
POS_PORT=18093
SQL_PORT=1433

WEB_DLL=003_EVMETOR/bin/EVMETOR.Web.dll
SQL_EXE=stubs/SqlServer/bin/Debug/net48/SqlServer.exe
POS_EXE=stubs/PosAssistant/bin/Debug/net48/PosAssistant.exe

export MONO_IOMAP=all

# Build when an output is missing or older than a source file.
needs_build() {
    local out=$1; shift
    [ ! -f "$out" ] && return 0
    [ -n "$(find "$@" \( -name bin -o -name obj \) -prune -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$out" -print -quit)" ]
}
if needs_build "$WEB_DLL" 002_EVMETOR 003_EVMETOR || needs_build "$SQL_EXE" stubs/SqlServer || needs_build "$POS_EXE" stubs/PosAssistant; then
    echo "Building EVMETOR.sln ..."
    dotnet build EVMETOR.sln
fi

RUN=${1:-$(mktemp -d)}
mkdir -p "$RUN"
RUN=$(cd "$RUN" && pwd)
# nginx's workers (an unprivileged user when started as root) write their temp files in here.
chmod 755 "$RUN"
rm -rf "$RUN/db"
mkdir -p "$RUN/db"

PIDS=()
stop_all() {
    trap - INT TERM EXIT
    echo "Stopping ..."
    local i
    for ((i=${#PIDS[@]}-1; i>=0; i--)); do
        kill "${PIDS[i]}" 2>/dev/null || true
    done
    wait 2>/dev/null || true
    exit 0
}
trap stop_all INT TERM EXIT

wait_port() {
    local port=$1 name=$2 i
    for ((i=0; i<120; i++)); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
            return 0
        fi
        sleep 1
    done
    echo "$name did not open port $port, see the logs in $RUN" >&2
    return 1
}

# HTTP status of one GET through nginx (no curl needed).
http_status() {
    local line
    exec 3<>"/dev/tcp/127.0.0.1/$HTTP_PORT" || return 1
    printf 'GET %s HTTP/1.0\r\nHost: 127.0.0.1:%s\r\n\r\n' "$1" "$HTTP_PORT" >&3
    read -r line <&3 || true
    exec 3<&-
    echo "$line" | cut -d' ' -f2
}

echo "Starting the SQL Server stand-in on 127.0.0.1,$SQL_PORT (databases in $RUN/db) ..."
mono "$SQL_EXE" --port "$SQL_PORT" --data "$RUN/db" \
    --script EVMETOR_MST=002_EVMETOR/db/mst.sql \
    --script EVMETOR_XSK=002_EVMETOR/db/xsk.sql \
    --script ALBELIX=002_EVMETOR/db/albelix.sql > "$RUN/sqlserver.log" 2>&1 &
PIDS+=($!)
wait_port "$SQL_PORT" "The SQL Server stand-in"

echo "Starting the POS assistant stand-in on 127.0.0.1:$POS_PORT ..."
mono "$POS_EXE" --port "$POS_PORT" > "$RUN/posassistant.log" 2>&1 &
PIDS+=($!)
wait_port "$POS_PORT" "The POS assistant stand-in"

# Merchant settings (DatabaseInfoMgr): issmst6/EvmeTor.Food.bin under the common application data
# folder (/usr/share on Mono), Base64 of a JSON list; an XSK merchant's key starts with XSK.
SETTINGS_DIR=/usr/share/issmst6
mkdir -p "$SETTINGS_DIR"
MERCHANTS='[{"key":"MST0001","connstr":"Data Source=127.0.0.1,'$SQL_PORT';Initial Catalog=EVMETOR_MST;User ID=sa;Password=sa","state":true,"remotePort":"'$POS_PORT'"},'
MERCHANTS+='{"key":"XSK0001","connstr":"Data Source=127.0.0.1,'$SQL_PORT';Initial Catalog=EVMETOR_XSK;User ID=sa;Password=sa","state":true,"remotePort":"'$POS_PORT'"}]'
printf '%s' "$MERCHANTS" | base64 -w0 > "$SETTINGS_DIR/EvmeTor.Food.bin"
echo "Merchants MST0001 (EVMETOR_MST) and XSK0001 (EVMETOR_XSK) written to $SETTINGS_DIR/EvmeTor.Food.bin"

echo "Starting fastcgi-mono-server4 on 127.0.0.1:$FCGI_PORT (application root 003_EVMETOR/) ..."
fastcgi-mono-server4 --applications="/:$ROOT/003_EVMETOR" --socket="tcp:127.0.0.1:$FCGI_PORT" \
    --logfile="$RUN/fastcgi.log" --loglevels=Standard > "$RUN/fastcgi.out" 2>&1 &
PIDS+=($!)
wait_port "$FCGI_PORT" "fastcgi-mono-server4"

echo "Starting nginx on 127.0.0.1:$HTTP_PORT ..."
nginx -p "$RUN/" -c "$ROOT/003_EVMETOR/nginx.conf" -e "$RUN/nginx-error.log" -g 'daemon off;' > "$RUN/nginx.out" 2>&1 &
PIDS+=($!)
wait_port "$HTTP_PORT" "nginx"

# The first request starts the application (Application_Start: routes, WebSocket, payment poller).
echo "Starting the application (first request) ..."
status=$(http_status /)
if [ "$status" = "500" ] || [ "$status" = "502" ] || [ -z "$status" ]; then
    echo "The application did not start (HTTP $status); see $RUN/fastcgi.out and 003_EVMETOR/Log/" >&2
    exit 1
fi
wait_port "$WS_PORT" "The table WebSocket"

cat <<EOF

EVMETOR web application: http://127.0.0.1:$HTTP_PORT/
  Food service:  http://127.0.0.1:$HTTP_PORT/{controller}/{action}   (e.g. POST /Shop/ShopCheck)
  ALBELIX:       http://127.0.0.1:$HTTP_PORT/api/{controller}/{action}
  Table sync:    ws://127.0.0.1:$WS_PORT/
SQL Server stand-in 127.0.0.1,$SQL_PORT; POS assistant stand-in http://127.0.0.1:$POS_PORT/
Logs: $RUN (and 003_EVMETOR/Log/). Press Ctrl-C to stop.
EOF
wait
