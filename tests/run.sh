#!/usr/bin/env bash
# Builds and tests the whole solution on a clean Linux machine: installs the servers and tools
# the tests start when they are missing, puts restic in place, builds every part (the App included)
# and runs dotnet test on that build.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"

packages=(openssh-server openssh-client proftpd-basic proftpd-mod-crypto mariadb-server mariadb-client
  postgresql sqlite3 apache2 tar gzip coreutils findutils openssl)
missing=()
for p in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  # Keep packaged daemons from starting on install: the tests start their own on loopback.
  printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod +x /usr/sbin/policy-rc.d
  apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
  rm -f /usr/sbin/policy-rc.d
fi

bash tools/restic/fetch.sh >/dev/null

log="$(mktemp)"
trap 'rm -f "$log"' EXIT
status=0
dotnet build CalvaNix.sln --nologo -v q
dotnet test CalvaNix.sln --no-build --nologo -v q "$@" 2>&1 | tee "$log" || status=$?
# One closing line for the whole run, summed over the test assemblies.
grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" \
  | awk '{f+=$2; p+=$4} END {printf "%d passed, %d failed\n", p, f}'
exit $status
