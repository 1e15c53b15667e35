#!/bin/bash
# Installs what the service needs (as root: Mono, PostgreSQL 15, SQLite, Python for the stand-ins), starts PostgreSQL
# and makes the service's role and database (the names in GlobalStaticMethods) with its schema. It may run again.
set -e
cd "$(dirname "$0")"
if ! command -v mono-service >/dev/null || ! command -v pg_ctlcluster >/dev/null || ! command -v python3 >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete postgresql libsqlite3-0 python3 >/dev/null
fi
[ -d /etc/postgresql/15/main ] || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
admin() { runuser -u postgres -- psql -qtA -c "$1"; }
[ "$(admin "SELECT 1 FROM pg_roles WHERE rolname = 'dravaria'")" = 1 ] || admin "CREATE ROLE dravaria LOGIN PASSWORD 'dravaria'"
[ "$(admin "SELECT 1 FROM pg_database WHERE datname = 'dravaria'")" = 1 ] || admin "CREATE DATABASE dravaria OWNER dravaria"
PGPASSWORD=dravaria PGOPTIONS='--client-min-messages=warning' psql -q -v ON_ERROR_STOP=1 -h localhost -U dravaria -d dravaria -f src/DbManager/Schema.sql
