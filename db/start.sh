#!/usr/bin/env bash
# Starts the project's PostgreSQL database and its ODBC DSN (run as root; a second run is
# harmless), then runs the given command, if any, with the settings of db/settings.env exported.
set -e
here=$(cd "$(dirname "$0")" && pwd)
set -a
. "$here/settings.env"
set +a

if ! dpkg -s postgresql unixodbc odbc-postgresql >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql unixodbc odbc-postgresql
fi
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres() { su postgres -s /bin/bash -c "$*"; }

if [ ! -f "$PG_DATA/PG_VERSION" ]; then
    mkdir -p "$PG_DATA"
    chown postgres: "$PG_DATA"
    as_postgres "'$pgbin/initdb' -D '$PG_DATA' -U postgres --auth-local=peer --auth-host=scram-sha-256" >/dev/null
fi
if ! "$pgbin/pg_isready" -q -h "$PG_DATA" -p "$PG_PORT"; then
    # A server that was killed leaves its lock files, and their process id may still be taken.
    rm -f "$PG_DATA/postmaster.pid" "$PG_DATA/.s.PGSQL.$PG_PORT.lock"
    as_postgres "'$pgbin/pg_ctl' -D '$PG_DATA' -l '$PG_DATA/server.log' -w start \
        -o \"-p $PG_PORT -k '$PG_DATA' -c listen_addresses=localhost\"" >/dev/null
fi

psql_admin() { as_postgres "'$pgbin/psql' -h '$PG_DATA' -p $PG_PORT -v ON_ERROR_STOP=1 -qtA $*"; }
if [ -z "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = '$DB_NAME'\"")" ]; then
    psql_admin "-v main_user='$MAIN_USER' -v main_password='$MAIN_PASSWORD' \
        -v nextid_user='$NEXTID_USER' -v nextid_password='$NEXTID_PASSWORD'" <<'SQL'
CREATE ROLE :"main_user" LOGIN PASSWORD :'main_password';
CREATE ROLE :"nextid_user" LOGIN PASSWORD :'nextid_password';
SQL
    psql_admin "-c 'CREATE DATABASE $DB_NAME OWNER $MAIN_USER'"
    PGPASSWORD="$MAIN_PASSWORD" "$pgbin/psql" -h localhost -p "$PG_PORT" -U "$MAIN_USER" -d "$DB_NAME" \
        -v ON_ERROR_STOP=1 -q -v nextid_user="$NEXTID_USER" -v project_id="$PROJECT_ID" \
        -v nextid_password_encrypted="$NEXTID_PASSWORD_ENCRYPTED" -f "$here/schema.sql"
fi

if ! odbcinst -q -s -n "$DSN" >/dev/null 2>&1; then
    printf '[%s]\nDriver=PostgreSQL Unicode\nServername=localhost\nPort=%s\nDatabase=%s\n' \
        "$DSN" "$PG_PORT" "$DB_NAME" | odbcinst -i -s -l -r >/dev/null
fi

[ $# -eq 0 ] || exec "$@"
