#!/usr/bin/env bash
# Sets up this machine as the HSDA device's stand-in host (run as root): hsda.local resolves here.
set -euo pipefail
grep -q '[[:space:]]hsda\.local\([[:space:]]\|$\)' /etc/hosts || echo '127.0.0.1 hsda.local' >> /etc/hosts
