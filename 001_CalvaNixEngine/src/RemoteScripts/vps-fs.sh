#!/bin/bash
# vps-fs.sh: streams a folder tree (the root file system) as one plain tar.
# Runs as: bash -s -- <root> [<exclude>...]   e.g. / ./proc ./sys ./dev ...  (tar --exclude
# patterns, as the archive names its members: ./<path>)
#   stdout  the tar archive; unreadable files are left out with a warning on stderr
# Exit: tar's own: 0 ok, 1 some files changed while being read; 2 tar failed, or <root> is not a
# folder; 4 no tar.

main() {
    local p ex=()
    [ -n "${1:-}" ] && cd -- "$1" 2>/dev/null || { echo "usage: vps-fs.sh <root> [<exclude>...]" >&2; exit 2; }
    command -v tar >/dev/null 2>&1 || { echo "tar not found on this host" >&2; exit 4; }
    shift
    for p; do ex+=("--exclude=$p"); done
    tar -cf - --ignore-failed-read --warning=no-file-ignored "${ex[@]}" .
}

main "$@"
