#!/bin/bash
# vps-count.sh: counts the regular files that vps-fs.sh will archive, so the archive can be checked
# against the server's own number. A file with several hard links counts once, as tar stores it
# once as a file (the other names become link entries).
# Runs as: bash -s -- <root> [<prune path>...]   e.g. / /proc /sys /dev ...  (find -path patterns)
#   stdout  one integer
# Exit: 0 ok (unreadable folders only lower the count, as they do for tar); 2 <root> is not a
# folder; 4 no find.

main() {
    local root=${1:-} p prune=()
    [ -d "$root" ] || { echo "usage: vps-count.sh <root> [<prune path>...]" >&2; exit 2; }
    command -v find >/dev/null 2>&1 || { echo "find not found on this host" >&2; exit 4; }
    shift
    for p; do prune+=(-o -path "$p"); done
    find "$root" \( -false "${prune[@]}" \) -prune -o -type f -printf '%n %D:%i\n' 2>/dev/null |
        awk '$1 == 1 { n++; next } !seen[$2]++ { n++ } END { print n + 0 }'
    exit 0
}

main "$@"
