#!/usr/bin/env bash
# Throw-away PostgreSQL for the SQL Server stand-in (stubs/SqlClient): Debian's postgresql package,
# a cluster under /tmp listening on 127.0.0.1:${IXROVIK_PG_PORT:-55432}, role and database "ixrovik"
# (password "ixrovik"). Usage: postgres.sh start|stop. Idempotent.
set -euo pipefail
PORT="${IXROVIK_PG_PORT:-55432}"
DATA="${IXROVIK_PG_DATA:-/tmp/ixrovik-pg-$PORT}"
bindir() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1; }
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
case "${1:-}" in
start)
  if [ -z "$(bindir)" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q && apt-get install -y -q postgresql
  fi
  BIN="$(bindir)"
  if as_pg "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PORT"; then echo "postgres already running on $PORT"; exit 0; fi
  if [ ! -s "$DATA/PG_VERSION" ]; then
    rm -rf "$DATA"; mkdir -p "$DATA"
    [ "$(id -u)" = 0 ] && chown postgres "$DATA"
    as_pg "$BIN/initdb" -D "$DATA" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
  fi
  as_pg "$BIN/pg_ctl" -D "$DATA" -l "$DATA/server.log" -w -o "-h 127.0.0.1 -p $PORT -k /tmp -c fsync=off -c max_connections=300" start >/dev/null
  as_pg "$BIN/psql" -q -h 127.0.0.1 -p "$PORT" -U postgres -d postgres -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE ixrovik LOGIN SUPERUSER PASSWORD ''ixrovik''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'ixrovik')\gexec
SELECT 'CREATE DATABASE ixrovik OWNER ixrovik' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'ixrovik')\gexec
SQL
  echo "postgres running on 127.0.0.1:$PORT"
  ;;
stop)
  BIN="$(bindir)"
  if [ -n "$BIN" ] && [ -s "$DATA/PG_VERSION" ]; then as_pg "$BIN/pg_ctl" -D "$DATA" -m fast stop || true; fi
  ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
