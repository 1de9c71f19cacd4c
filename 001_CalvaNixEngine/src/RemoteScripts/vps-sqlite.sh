#!/bin/bash
# vps-sqlite.sh: takes a consistent copy of SQLite database files with sqlite3's .backup (safe while
# the application writes) and streams them as one gzipped tar.
# Runs as: bash -s -- <file> [<file>...]   (absolute, or relative to the login directory)
#   stdout  tar.gz with one SQLite file per argument, named ./<its absolute path>
#   stderr  "DUMPING <file> with sqlite3" for each
# The copies wait in a private temporary folder ($tmp, global for the exit trap), removed on exit.
# Exit: 0 ok; 1 a copy or the archive failed; 2 no files given, or one is missing; 4 no sqlite3,
# tar or gzip.

main() {
    local f abs
    set -o pipefail
    [ $# -gt 0 ] || { echo "usage: vps-sqlite.sh <file>..." >&2; exit 2; }
    for f in sqlite3 tar gzip; do
        command -v "$f" >/dev/null 2>&1 || { echo "$f not found on this host" >&2; exit 4; }
    done
    for f; do [ -f "$f" ] || { echo "no such file: $f" >&2; exit 2; }; done

    tmp=$(mktemp -d) || exit 1
    trap 'rm -rf "$tmp"' EXIT
    for f; do
        abs=$(readlink -f -- "$f")
        echo "DUMPING $f with sqlite3" >&2
        sqlite3 -bail "$abs" ".timeout 30000" ".backup '$tmp/copy'" </dev/null || exit 1
        mkdir -p -- "$tmp/files${abs%/*}" && mv -- "$tmp/copy" "$tmp/files$abs" || exit 1
    done
    tar -C "$tmp/files" -cf - . | gzip -c || exit 1
}

main "$@"
