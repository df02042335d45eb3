#!/usr/bin/env bash
# Sets up this machine as the HSDA device's stand-in host (run as root): hsda.local resolves here,
# and a local OpenSSH server takes the device's SSH side, with its user pi and /home/pi/lib.
set -euo pipefail
cd "$(dirname "$0")/.."
grep -q '[[:space:]]hsda\.local\([[:space:]]\|$\)' /etc/hosts || echo '127.0.0.1 hsda.local' >> /etc/hosts

password=$(sed -n 's/.*string PASSWORD = "\(.*\)";.*/\1/p' src/HighSpeedDataAnalyzer/Flash.cs)
id pi >/dev/null 2>&1 || useradd -m -s /bin/bash pi
echo "pi:$password" | chpasswd
install -d -o pi -g pi /home/pi/lib
ssh-keygen -A
mkdir -p /run/sshd
pgrep -x -r S,R,D sshd >/dev/null || /usr/sbin/sshd
