#!/usr/bin/env bash
# Installs what a new Debian machine lacks, builds WelbeVio and runs its tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v gcc >/dev/null || need+=(gcc)
for dev in libx11-dev libxtst-dev; do dpkg -s "$dev" >/dev/null 2>&1 || need+=("$dev"); done
if ((${#need[@]})); then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q && apt-get install -y -q "${need[@]}"
fi
export MONO_IOMAP=all
# A test that hangs (a dialog nobody answers) ends the run rather than CI's time.
timeout 1800 xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test WelbeVio.sln
