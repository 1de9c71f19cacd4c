#!/bin/bash
# vps-discover.sh: takes stock of a server for discovery: who and what it is, its tools, services,
# containers, web sites and databases (MariaDB and PostgreSQL as the SSH user's clients reach them
# by themselves, as vps-mariadb.sh and vps-pg.sh will; SQLite files under the usual web folders).
# Runs as: bash -s   (no arguments; as root it sees everything)
#   stdout  one fact per line, fields separated by tabs:
#     user <name> | hostname <name> | os <pretty name> | tool <command> | service <unit>
#     docker-container <name> | docker-volume <name> | web-config <path> | web-root <folder name>
#     schema mariadb|postgres <database> <tables> <size MB> | sqlite <path> | size <path> <du size>
#     note <text>   (something found but not readable, e.g. a database server refusing the login)
# Exit: 0 (always; what cannot be looked at is left out or noted).

PATH=$PATH:/usr/local/sbin:/usr/sbin:/sbin

have() { command -v "$1" >/dev/null 2>&1; }

# Same rule as vps-pg.sh: root reaches PostgreSQL as the postgres user.
pg() {
    if [ "$(id -u)" = 0 ] && [ -z "${PGUSER:-}" ] && id postgres >/dev/null 2>&1; then
        runuser -u postgres -- "$@"
    else
        "$@"
    fi
}

main() {
    local t f d out client
    printf 'user\t%s\n' "$(id -un)"
    printf 'hostname\t%s\n' "$(hostname 2>/dev/null || cat /etc/hostname)"
    printf 'os\t%s\n' "$( (. /etc/os-release && echo "$PRETTY_NAME") 2>/dev/null || uname -sr)"
    for t in mariadb mysql mariadb-dump mysqldump psql pg_dump pg_dumpall sqlite3 tar gzip find \
        sha256sum rsync docker nginx apache2 httpd php systemctl crontab nft iptables ufw; do
        have "$t" && printf 'tool\t%s\n' "$t"
    done
    have systemctl && systemctl list-units --type=service --state=running --no-legend --plain 2>/dev/null |
        awk '{ sub(/\.service$/, "", $1); print "service\t" $1 }'
    if have docker; then
        docker ps -a --format '{{.Names}}' 2>/dev/null | sed 's/^/docker-container\t/'
        docker volume ls -q 2>/dev/null | sed 's/^/docker-volume\t/'
    fi
    for f in /etc/nginx/sites-enabled/* /etc/nginx/conf.d/*.conf /etc/apache2/sites-enabled/* /etc/httpd/conf.d/*.conf; do
        [ -e "$f" ] && printf 'web-config\t%s\n' "$f"
    done
    for d in /var/www/*/; do
        [ -d "$d" ] && d=${d%/} && printf 'web-root\t%s\n' "${d##*/}"
    done

    if ! client=$(command -v mariadb || command -v mysql); then
        :
    elif out=$("$client" -N -B -e "SELECT s.SCHEMA_NAME, COUNT(t.TABLE_NAME),
            IFNULL(ROUND(SUM(t.DATA_LENGTH + t.INDEX_LENGTH) / 1048576, 1), 0)
            FROM information_schema.SCHEMATA s LEFT JOIN information_schema.TABLES t
            ON t.TABLE_SCHEMA = s.SCHEMA_NAME AND t.TABLE_TYPE <> 'SEQUENCE'
            WHERE s.SCHEMA_NAME NOT IN ('information_schema', 'performance_schema', 'mysql', 'sys')
            GROUP BY s.SCHEMA_NAME ORDER BY s.SCHEMA_NAME" 2>&1 </dev/null); then
        [ -z "$out" ] || printf '%s\n' "$out" | sed 's/^/schema\tmariadb\t/'
    else
        printf 'note\tMariaDB not readable as %s: %s\n' "$(id -un)" "$(printf '%s' "$out" | head -n 1)"
    fi
    if have psql; then
        if out=$(cd / && pg psql -X -A -t -F $'\t' -d template1 -c "SELECT datname,
            round(pg_database_size(datname) / 1048576.0, 1) FROM pg_database
            WHERE datallowconn AND NOT datistemplate ORDER BY datname" 2>&1 </dev/null); then
            while IFS=$'\t' read -r d f; do
                [ -n "$d" ] || continue
                t=$(cd / && pg psql -X -A -t -d "$d" -c "SELECT count(*) FROM pg_class c
                    JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'p')
                    AND n.nspname NOT IN ('pg_catalog', 'information_schema')
                    AND n.nspname NOT LIKE 'pg_toast%'" 2>/dev/null </dev/null)
                printf 'schema\tpostgres\t%s\t%s\t%s\n' "$d" "$t" "$f"
            done <<<"$out"
        else
            printf 'note\tPostgreSQL not readable as %s: %s\n' "$(id -un)" "$(printf '%s' "$out" | head -n 1)"
        fi
    fi

    find /var/www /srv /opt /home -maxdepth 6 -type f \( -name '*.sqlite' -o -name '*.sqlite3' -o -name '*.db' \) \
        -size +0 2>/dev/null | while IFS= read -r f; do
        [ "$(head -c 15 -- "$f" 2>/dev/null)" = "SQLite format 3" ] && printf 'sqlite\t%s\n' "$f"
    done
    printf 'size\t/\t%s\n' "$(df -h --output=used / 2>/dev/null | tail -n 1 | tr -d ' ')"
    for d in /var/www /home /srv /opt /var/lib/mysql /var/lib/postgresql /var/lib/docker; do
        [ -d "$d" ] && printf 'size\t%s\t%s\n' "$d" "$(timeout 120 du -sh -- "$d" 2>/dev/null | cut -f 1)"
    done
    exit 0
}

main "$@"
