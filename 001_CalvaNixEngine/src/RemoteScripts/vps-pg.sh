#!/bin/bash
# vps-pg.sh: counts or dumps one database of the server's own PostgreSQL, or dumps its globals.
# Runs as root (the tools then run as the postgres user, unless PGUSER names a role) or as a user
# with a role of its own: bash -s -- count <db> | dump <db> | globals
#   count <db>  one integer: the tables of <db> outside the system schemas
#   dump <db>   pg_dump -Fc of <db> on stdout; stderr says "DUMPING <db> with pg_dump"
#   globals     pg_dumpall --globals-only: roles and tablespaces as SQL
# Exit: 0 ok; 1 the dump tool failed; 2 bad arguments; 3 the server refused the connection,
# the login or the database; 4 no psql/pg_dump/pg_dumpall.

# Runs a client tool as the postgres user when root, so peer authentication lets it in.
pg() {
    if [ "$(id -u)" = 0 ] && [ -z "${PGUSER:-}" ] && id postgres >/dev/null 2>&1; then
        runuser -u postgres -- "$@"
    else
        "$@"
    fi
}

need() { command -v "$1" >/dev/null 2>&1 || { echo "$1 not found on this host" >&2; exit 4; }; }

main() {
    local cmd=${1:-} db=${2:-}
    case $cmd in count|dump) [ -n "$db" ] || cmd= ;; globals) db=template1 ;; *) cmd= ;; esac
    [ -n "$cmd" ] || { echo "usage: vps-pg.sh count <db> | dump <db> | globals" >&2; exit 2; }
    cd / || exit 2
    need psql
    if [ "$cmd" = count ]; then
        pg psql -X -A -t -v ON_ERROR_STOP=1 -d "$db" -c "SELECT count(*) FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'p')
            AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg_toast%'" || exit 3
        exit 0
    fi
    pg psql -X -A -t -d "$db" -c "SELECT 1" >/dev/null || exit 3
    if [ "$cmd" = globals ]; then
        need pg_dumpall
        echo "DUMPING globals with pg_dumpall" >&2
        pg pg_dumpall --globals-only || exit 1
    else
        need pg_dump
        echo "DUMPING $db with pg_dump" >&2
        pg pg_dump -Fc -d "$db" || exit 1
    fi
}

main "$@"
