#!/bin/bash
# list.sh: lists the regular files under a folder with their size and modification time, the
# server side of a mirror pull (what to fetch, what to delete) and of the remote listing for sync.
# Runs as: bash -s -- <root> [<exclude>...]
#   <exclude>  './x' or '/x' is anchored at <root>; '*/x' and a bare name match at any depth; any
#              other pattern with a '/' is anchored (gitignore style). A matching folder is skipped
#              whole. Wildcards as in find -path.
#   stdout  one record per file, NUL-terminated: <path>\t<size>\t<mtime>\0, where <path> is
#           relative to <root> with no leading './' (as tar will be given it), <size> is in bytes
#           and <mtime> in whole seconds since 1970
# Exit: 0 ok; 1 listed, but some folders could not be read (find's messages on stderr); 2 <root>
# cannot be entered; 4 no find.

main() {
    local p prune=()
    [ -n "${1:-}" ] && cd -- "$1" 2>/dev/null || { echo "cannot enter folder '${1:-}'" >&2; exit 2; }
    command -v find >/dev/null 2>&1 || { echo "find not found on this host" >&2; exit 4; }
    shift
    for p; do
        case $p in
            ./*|\*/*) ;;
            /*) p=.$p ;;
            */*) p=./$p ;;
            *) p="*/$p" ;;
        esac
        prune+=(-o -path "${p%/}")
    done
    find . \( -false "${prune[@]}" \) -prune -o -type f -printf '%P\t%s\t%T@\0' | sed -z 's/\.[0-9]*$//'
    [ "${PIPESTATUS[0]}" = 0 ] || exit 1
}

main "$@"
