#!/usr/bin/env bash
# Puts restic 0.18 where ResticLocator looks (tools/restic/bin/linux-x64/restic).
# Debian bookworm serves only 0.14, which lacks --retry-lock; trixie's package runs here
# (it needs only libc6 >= 2.34), so it is fetched from a temporary sources list naming trixie.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
target="$here/bin/linux-x64/restic"
if [ -x "$target" ] && "$target" version 2>/dev/null | grep -q 'restic 0\.1[8-9]\|restic 0\.[2-9]'; then
  exit 0
fi
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
# The Debian mirror this machine's own apt sources already name.
mirror="$(cat /etc/apt/sources.list /etc/apt/sources.list.d/*.list /etc/apt/sources.list.d/*.sources 2>/dev/null \
  | grep -E '^(deb |URIs:)' | grep -oE 'https?://[^ ]+/debian/?' | head -n1 || true)"
[ -n "$mirror" ] || { echo "no Debian mirror in the apt sources" >&2; exit 1; }
mkdir -p "$work/lists/partial" "$work/archives/partial"
echo "deb [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $mirror trixie main" > "$work/sources.list"
opts=(-o "Dir::Etc::sourcelist=$work/sources.list" -o "Dir::Etc::sourceparts=-" \
      -o "Dir::State::lists=$work/lists" -o "Dir::Cache::archives=$work/archives" \
      -o "APT::Get::List-Cleanup=0" -o "APT::Sandbox::User=root")
apt-get "${opts[@]}" update -qq
(cd "$work" && apt-get "${opts[@]}" download -qq restic)
dpkg-deb -x "$work"/restic_*.deb "$work/root"
mkdir -p "$(dirname "$target")"
install -m 0755 "$work/root/usr/bin/restic" "$target"
"$target" version
