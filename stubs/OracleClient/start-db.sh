#!/bin/sh
# Starts the stand-in for the Oracle server: a PostgreSQL 15 cluster on 127.0.0.1:5433, run by the
# postgres user, with the database ftou (user ftou) and the program's schema (SQL/Schema.sql).
# Run it as root; a cluster that is already running, and a database that is there, are kept. The lock
# files of a server that no longer answers (its processes ended with a session) are removed.
set -e
export PGHOST=127.0.0.1 PGPORT=5433
DATA=/var/tmp/FilesToOracleUploader-pg
SCHEMA=$(cd "$(dirname "$0")/../../src/FilesToOracleUploader/SQL" && pwd)/Schema.sql
if [ ! -f "$DATA/PG_VERSION" ]; then
    mkdir -p "$DATA"
    chown postgres "$DATA"
    runuser -u postgres -- initdb -D "$DATA" -A trust -E UTF8 > /dev/null
fi
if ! pg_isready -q; then
    rm -f "$DATA/postmaster.pid" /tmp/.s.PGSQL.5433.lock
    runuser -u postgres -- pg_ctl -D "$DATA" -o "-h 127.0.0.1 -p 5433 -k /tmp" -l "$DATA/server.log" -w start > /dev/null
fi
if [ -z "$(psql -U postgres -tAc "select 1 from pg_database where datname = 'ftou'")" ]; then
    psql -U postgres -qc "create user ftou password 'ftou'" 2> /dev/null || true
    psql -U postgres -qc "create database ftou owner ftou"
    psql -U ftou -d ftou -q -v ON_ERROR_STOP=1 -f "$SCHEMA"
fi
echo "PostgreSQL on 127.0.0.1:5433, database ftou"
