#!/bin/bash
# Starts the SQL Server stand-in: a PostgreSQL 15 of its own and the TDS listener in
# stubs/SqlServerStandIn that hands every statement to that PostgreSQL.
#
#   stubs/start-sql.sh          start both (a part already running is left alone)
#   stubs/start-sql.sh stop     stop both
#   stubs/start-sql.sh status   tell which parts are running
#
# Run as root. Settings (environment):
#   SQL_STANDIN_DIR   folder for the PostgreSQL data, logs and pid file (default /tmp/sql-standin)
#   SQL_STANDIN_PGPORT  PostgreSQL port on 127.0.0.1 (default 54329)
#   SQL_STANDIN_PORT    TDS port on 127.0.0.1 (default 14330)
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
BASE="${SQL_STANDIN_DIR:-/tmp/sql-standin}"
PGPORT_="${SQL_STANDIN_PGPORT:-54329}"
TDSPORT="${SQL_STANDIN_PORT:-14330}"
PGBIN=/usr/lib/postgresql/15/bin
PGHOME="$BASE/pg"
PGDATA_="$PGHOME/data"
PROJ="$HERE/SqlServerStandIn"
OUT="$BASE/bin"
PIDFILE="$BASE/standin.pid"
LOG="$BASE/standin.log"

port_open() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

wait_port() {
    local i
    for i in $(seq 1 "$2"); do
        if port_open "$1"; then return 0; fi
        sleep 0.5
    done
    return 1
}

pg() {
    runuser -u postgres -- "$@"
}

start_pg() {
    if port_open "$PGPORT_"; then
        echo "PostgreSQL already listening on 127.0.0.1:$PGPORT_"
        return
    fi
    mkdir -p "$BASE"
    chmod 755 "$BASE"
    if [ ! -f "$PGDATA_/PG_VERSION" ]; then
        mkdir -p "$PGDATA_"
        chown postgres: "$PGHOME" "$PGDATA_"
        pg "$PGBIN/initdb" -D "$PGDATA_" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >"$BASE/initdb.log" 2>&1
    fi
    pg "$PGBIN/pg_ctl" -D "$PGDATA_" -l "$PGHOME/postgres.log" -w -t 60 \
        -o "-c listen_addresses=127.0.0.1 -c port=$PGPORT_ -c unix_socket_directories=$PGHOME" start >/dev/null
    wait_port "$PGPORT_" 60 || { echo "PostgreSQL did not start, see $PGHOME/postgres.log" >&2; exit 1; }
    echo "PostgreSQL listening on 127.0.0.1:$PGPORT_"
}

start_standin() {
    if port_open "$TDSPORT"; then
        echo "Stand-in already listening on 127.0.0.1:$TDSPORT"
        return
    fi
    mkdir -p "$OUT"
    if [ ! -f "$OUT/SqlServerStandIn.dll" ] || [ -n "$(find "$PROJ" -name '*.cs' -newer "$OUT/SqlServerStandIn.dll" -o -name '*.csproj' -newer "$OUT/SqlServerStandIn.dll")" ]; then
        dotnet build "$PROJ/SqlServerStandIn.csproj" -c Release -o "$OUT" -nologo -v q >"$BASE/build.log" 2>&1 \
            || { cat "$BASE/build.log" >&2; exit 1; }
    fi
    SQL_STANDIN_PORT="$TDSPORT" \
    SQL_STANDIN_PG="Host=127.0.0.1;Port=$PGPORT_;Username=postgres" \
        nohup dotnet "$OUT/SqlServerStandIn.dll" >>"$LOG" 2>&1 </dev/null &
    echo $! >"$PIDFILE"
    wait_port "$TDSPORT" 60 || { echo "Stand-in did not start, see $LOG" >&2; exit 1; }
    echo "Stand-in listening on 127.0.0.1:$TDSPORT (log $LOG)"
}

stop_all() {
    if [ -f "$PIDFILE" ]; then
        local pid
        pid="$(cat "$PIDFILE")"
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
        fi
        rm -f "$PIDFILE"
        echo "Stand-in stopped"
    fi
    if [ -f "$PGDATA_/postmaster.pid" ]; then
        pg "$PGBIN/pg_ctl" -D "$PGDATA_" -m fast -w stop >/dev/null && echo "PostgreSQL stopped"
    fi
}

case "${1:-start}" in
    start) start_pg; start_standin ;;
    stop) stop_all ;;
    status)
        port_open "$PGPORT_" && echo "PostgreSQL: running on $PGPORT_" || echo "PostgreSQL: stopped"
        port_open "$TDSPORT" && echo "Stand-in: running on $TDSPORT" || echo "Stand-in: stopped" ;;
    *) echo "usage: $0 [start|stop|status]" >&2; exit 2 ;;
esac
