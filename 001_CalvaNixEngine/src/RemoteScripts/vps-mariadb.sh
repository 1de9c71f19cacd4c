#!/bin/bash
# vps-mariadb.sh: counts or dumps one database of the server's own MariaDB, or dumps its users and
# grants, logged in the way the SSH user's client logs in by itself (root over the socket, or
# ~/.my.cnf). Runs as: bash -s -- count <db> | dump <db> | users
#   count <db>  one integer: the tables and views of <db> (what the dump's CREATE TABLE lines and
#               view markers add up to)
#   dump <db>   the database as mysqldump SQL on stdout; stderr says "DUMPING <db> with <tool>"
#   users       mariadb-dump --system=users: CREATE USER and GRANT statements
# Exit: 0 ok; 1 the dump tool failed; 2 bad arguments or no such database; 3 the server
# refused the connection or the login; 4 no client/dump tool.

first() { local t; for t; do command -v "$t" >/dev/null 2>&1 && { echo "$t"; return 0; }; done; return 1; }

main() {
    local cmd=${1:-} db=${2:-} client dumper hex n
    case $cmd in count|dump) [ -n "$db" ] || cmd= ;; users) ;; *) cmd= ;; esac
    [ -n "$cmd" ] || { echo "usage: vps-mariadb.sh count <db> | dump <db> | users" >&2; exit 2; }
    client=$(first mariadb mysql) || { echo "no mariadb or mysql client on this host" >&2; exit 4; }
    "$client" -N -B -e "SELECT 1" >/dev/null || exit 3

    if [ "$cmd" != users ]; then
        hex=$(printf '%s' "$db" | od -An -v -tx1 | tr -d ' \n')
        n=$("$client" -N -B -e "SELECT COUNT(t.TABLE_NAME) FROM information_schema.SCHEMATA s
            LEFT JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = s.SCHEMA_NAME AND t.TABLE_TYPE <> 'SEQUENCE'
            WHERE s.SCHEMA_NAME = 0x$hex GROUP BY s.SCHEMA_NAME") || exit 3
        [ -n "$n" ] || { echo "database $db not found on the server" >&2; exit 2; }
        [ "$cmd" = count ] && { echo "$n"; exit 0; }
    fi

    dumper=$(first mariadb-dump mysqldump) || { echo "no mariadb-dump or mysqldump on this host" >&2; exit 4; }
    if [ "$cmd" = users ]; then
        echo "DUMPING users with $dumper" >&2
        "$dumper" --system=users || exit 1
    else
        echo "DUMPING $db with $dumper" >&2
        "$dumper" --single-transaction --quick --routines --events --triggers --hex-blob "$db" || exit 1
    fi
}

main "$@"
