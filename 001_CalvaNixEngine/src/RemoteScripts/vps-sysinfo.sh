#!/bin/bash
# vps-sysinfo.sh: writes a plain-text record of how the server is set up (system, disks, network,
# packages, services, scheduled jobs, firewall, web server configuration), enough to rebuild it.
# Best effort: a tool that is missing or fails only leaves its section short.
# Runs as: bash -s   (no arguments; as root it sees everything)
#   stdout  "# system info: <host> <date>", then per section "=== <title> ===" and the output of
#           its commands
# Exit: 0 (always).

PATH=$PATH:/usr/local/sbin:/usr/sbin:/sbin

# section <title> <command...>: runs the command when present, at most 60 s, stderr folded in.
section() {
    local title=$1; shift
    command -v "$1" >/dev/null 2>&1 || return 0
    printf '\n=== %s ===\n' "$title"
    if command -v timeout >/dev/null 2>&1; then timeout 60 "$@" 2>&1; else "$@" 2>&1; fi
}

main() {
    local f
    echo "# system info: $(hostname 2>/dev/null) $(date -u '+%Y-%m-%d %H:%M:%S UTC')"
    section "os release" cat /etc/os-release
    section "kernel" uname -a
    section "uptime" uptime
    section "disks" df -hT
    section "block devices" lsblk
    section "fstab" cat /etc/fstab
    section "network addresses" ip addr
    section "routes" ip route
    section "listening ports" ss -tulpn
    section "hosts" cat /etc/hosts
    section "packages (dpkg)" dpkg -l
    section "packages (rpm)" rpm -qa
    section "services" systemctl list-units --type=service --all --no-pager
    section "enabled units" systemctl list-unit-files --state=enabled --no-pager
    section "timers" systemctl list-timers --all --no-pager
    section "users" getent passwd
    section "crontab of $(id -un)" crontab -l
    for f in /etc/crontab /etc/cron.d/* /var/spool/cron/crontabs/* /var/spool/cron/*; do
        [ -f "$f" ] && section "cron: $f" cat "$f"
    done
    section "firewall (nftables)" nft list ruleset
    section "firewall (iptables)" iptables-save
    section "firewall (ufw)" ufw status verbose
    section "nginx -T" nginx -T
    section "apache" apache2ctl -S
    section "apache" httpd -S
    section "php" php -v
    section "docker containers" docker ps -a
    exit 0
}

main "$@"
