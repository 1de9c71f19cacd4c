#!/bin/bash
# dbtool.sh: counts or dumps the MariaDB/MySQL database that a site's config file names
# (wp-config.php and the other formats DbConfigParser reads), with the credentials in that file.
# Runs as the site's SSH user: bash -s -- count|dump <config>; <config> is absolute or relative
# to the login directory.
#   count  one schema line: schema<TAB>mariadb<TAB><name><TAB><tables + views><TAB><size MB>
#   dump   the database as mysqldump SQL on stdout; stderr says "DUMPING <db> with <tool>"
# Exit: 0 ok; 1 the dump tool failed; 2 config file unreadable, no credentials in it, or no such
# database; 3 the server refused the connection or the login; 4 no client/dump tool.

Q="'"
SEP='\s*(,|=>|=)\s*'
SQV="$Q(([^$Q\\\\]|\\\\.)*)$Q"
DQV='"(([^"\\]|\\.)*)"'
K="['\"]"

# The value of the first key (ERE) that matches in $CONFIG, unescaped as PHP would; fails if none.
grab() {
    local key v
    for key; do
        v=$(sed -nE -e "s/.*${key}${SEP}${SQV}.*/'\\2/Ip;t" -e "s/.*${key}${SEP}${DQV}.*/\"\\2/Ip" -- "$CONFIG" | head -n 1)
        [ -n "$v" ] || continue
        if [ "${v:0:1}" = "$Q" ]; then
            v=${v:1}; v=${v//\\\'/\'}; v=${v//\\\\/\\}
        else
            v=${v:1}; v=${v//\\\$/\$}; v=${v//\\\"/\"}; v=${v//\\\\/\\}
        fi
        printf '%s' "$v"
        return 0
    done
    return 1
}

# An option-file value in double quotes.
optq() { local s=${1//\\/\\\\}; printf '"%s"' "${s//\"/\\\"}"; }

# The client options: the system option files, then this site's credentials (not ~/.my.cnf).
cnf() {
    local f
    for f in /etc/my.cnf /etc/mysql/my.cnf; do [ -r "$f" ] && echo "!include $f"; done
    echo "[client]"
    echo "user=$(optq "$DB_USER")"
    echo "password=$(optq "$DB_PASS")"
    echo "host=$(optq "$DB_HOST")"
    [ -n "$DB_PORT" ] && echo "port=$DB_PORT"
    [ -n "$DB_SOCKET" ] && echo "socket=$(optq "$DB_SOCKET")"
    return 0
}

first() { local t; for t; do command -v "$t" >/dev/null 2>&1 && { echo "$t"; return 0; }; done; return 1; }

main() {
    local cmd=${1:-} out hex client dumper
    CONFIG=${2:-}
    case $cmd in count|dump) ;; *) echo "usage: dbtool.sh count|dump <config>" >&2; exit 2 ;; esac
    [ -f "$CONFIG" ] && [ -r "$CONFIG" ] || { echo "config file not readable: $CONFIG" >&2; exit 2; }

    DB_NAME=$(grab "define\(\s*${K}DB_NAME${K}" "\[\s*${K}db${K}\s*\]\s*\[\s*${K}database${K}\s*\]" \
        "\[\s*${K}database${K}\s*\]\s*\[\s*${K}database${K}\s*\]" "\\\$Ossn->database")
    DB_USER=$(grab "define\(\s*${K}DB_USER${K}" "\[\s*${K}db${K}\s*\]\s*\[\s*${K}user${K}\s*\]" \
        "\[\s*${K}database${K}\s*\]\s*\[\s*${K}username${K}\s*\]" "\\\$Ossn->user")
    DB_HOST=$(grab "define\(\s*${K}DB_HOST${K}" "\[\s*${K}db${K}\s*\]\s*\[\s*${K}server${K}\s*\]" \
        "\[\s*${K}database${K}\s*\]\s*\[\s*${K}hostname${K}\s*\]" "\\\$Ossn->host")
    if ! DB_PASS=$(grab "define\(\s*${K}DB_PASSWORD${K}" "define\(\s*${K}DB_PASS${K}" "\[\s*${K}db${K}\s*\]\s*\[\s*${K}password${K}\s*\]" \
        "\[\s*${K}database${K}\s*\]\s*\[\s*${K}password${K}\s*\]" "\\\$Ossn->password") \
        || [ -z "$DB_NAME" ] || [ -z "$DB_USER" ]; then
        echo "no database name, user and password found in $CONFIG" >&2; exit 2
    fi
    DB_HOST=${DB_HOST:-localhost}; DB_PORT=; DB_SOCKET=
    if [[ $DB_HOST =~ ^(.+):([0-9]+)$ ]]; then DB_HOST=${BASH_REMATCH[1]}; DB_PORT=${BASH_REMATCH[2]}
    elif [[ $DB_HOST =~ ^(.+):(/.+)$ ]]; then DB_HOST=${BASH_REMATCH[1]}; DB_SOCKET=${BASH_REMATCH[2]}
    fi

    client=$(first mariadb mysql) || { echo "no mariadb or mysql client on this host" >&2; exit 4; }
    hex=$(printf '%s' "$DB_NAME" | od -An -v -tx1 | tr -d ' \n')
    out=$("$client" --defaults-file=<(cnf) -N -B -e "SELECT s.SCHEMA_NAME, COUNT(t.TABLE_NAME),
        IFNULL(ROUND(SUM(t.DATA_LENGTH + t.INDEX_LENGTH) / 1048576, 1), 0)
        FROM information_schema.SCHEMATA s LEFT JOIN information_schema.TABLES t
        ON t.TABLE_SCHEMA = s.SCHEMA_NAME AND t.TABLE_TYPE <> 'SEQUENCE'
        WHERE s.SCHEMA_NAME = 0x$hex GROUP BY s.SCHEMA_NAME") || exit 3
    [ -n "$out" ] || { echo "database $DB_NAME not found on the server" >&2; exit 2; }

    if [ "$cmd" = count ]; then
        printf 'schema\tmariadb\t%s\n' "$out"
        exit 0
    fi
    dumper=$(first mariadb-dump mysqldump) || { echo "no mariadb-dump or mysqldump on this host" >&2; exit 4; }
    echo "DUMPING $DB_NAME with $dumper" >&2
    "$dumper" --defaults-file=<(cnf) --single-transaction --quick --triggers --hex-blob \
        --no-tablespaces "$DB_NAME" || exit 1
}

main "$@"
