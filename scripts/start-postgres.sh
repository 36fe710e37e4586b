#!/usr/bin/env bash
# Starts the local PostgreSQL cluster of Debian's `postgresql` package (installed beforehand; this
# script installs nothing) on 127.0.0.1 and creates the TalvaTor role and database when missing.
# Run as root. The last line printed is the value for ConnectionStrings:Postgres.
set -euo pipefail
user=${TALVATOR_PG_USER:-talvator} pass=${TALVATOR_PG_PASSWORD:-talvator} db=${TALVATOR_PG_DB:-talvator}

if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n1)" main >/dev/null
fi
read -r ver name port status _ < <(pg_lsclusters -h | head -n1)
[[ $status == online* ]] || pg_ctlcluster "$ver" "$name" start

sql() { (cd /tmp && runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qAt -c "$1"); }
[ -n "$(sql "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ] ||
  sql "CREATE ROLE \"$user\" LOGIN CREATEDB PASSWORD '$pass'" >/dev/null
[ -n "$(sql "SELECT 1 FROM pg_database WHERE datname = '$db'")" ] ||
  sql "CREATE DATABASE \"$db\" OWNER \"$user\"" >/dev/null

echo "Host=127.0.0.1;Port=$port;Database=$db;Username=$user;Password=$pass"
