#!/usr/bin/env bash
# Installs and starts what the plug-in's tests and examples need on a Debian machine (as root):
# Mono, libgdiplus and Xvfb for the plug-in and its dialogs, PostgreSQL with the tm database, and the
# PostgreSQL ODBC driver with the "tm" data source.
set -euo pipefail
cd "$(dirname "$0")/.."

export DEBIAN_FRONTEND=noninteractive
need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v csharp >/dev/null || need+=(mono-csharp-shell)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
[ -e "$(ls -d /usr/share/postgresql/*/extension 2>/dev/null | head -1)/pg_trgm.control" ] || need+=(postgresql-contrib)
command -v odbcinst >/dev/null || need+=(unixodbc)
ls /usr/lib/*/odbc/psqlodbcw.so >/dev/null 2>&1 || need+=(odbc-postgresql)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi

# PostgreSQL: the tm role and database, with the plug-in's schema
version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h localhost && break; sleep 1; done
su postgres -c "psql -qtAc \"select 1 from pg_roles where rolname='tm'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"create role tm login password 'tm'\""
su postgres -c "psql -qtAc \"select 1 from pg_database where datname='tm'\"" | grep -q 1 \
  || su postgres -c "createdb -O tm tm"
su postgres -c "PGOPTIONS=\"-c client_min_messages=warning\" psql -q -d tm -c 'create extension if not exists pg_trgm'"
PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=tm psql -q -h localhost -U tm -d tm -f config/schema.sql

# ODBC: the "tm" data source for unixODBC, and in the registry where the plug-in looks for it
odbcinst -i -s -l -n tm -f /dev/stdin >/dev/null <<INI
[tm]
Description=Local TM database
Driver=PostgreSQL Unicode
Servername=localhost
Port=5432
Database=tm
INI
csharp scripts/register-odbc.cs
