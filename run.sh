#!/usr/bin/env bash
# Starts WelbeVio here: installs what is missing, builds, starts the stand-ins of stubs/ on
# 127.0.0.1 (error check 8081, updates 8082) and, with no display, Xvfb with trayer as the tray.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v gcc >/dev/null || need+=(gcc)
command -v python3 >/dev/null || need+=(python3)
command -v hunspell >/dev/null || need+=(hunspell)
for pkg in libx11-dev libxtst-dev hunspell-uk hunspell-ru hunspell-en-us; do dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg"); done
[[ -n ${DISPLAY:-} ]] || { command -v Xvfb >/dev/null || need+=(xvfb); command -v trayer >/dev/null || need+=(trayer); }
if ((${#need[@]})); then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q && apt-get install -y -q "${need[@]}"
fi
dotnet build src/WelbeVio.csproj -v q -nologo

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
python3 stubs/grammar/server.py 8081 & pids+=($!)
python3 -m http.server 8082 --bind 127.0.0.1 --directory stubs/updates >/dev/null 2>&1 & pids+=($!)
if [[ -z ${DISPLAY:-} ]]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & pids+=($!)
  sleep 1
  trayer --edge bottom --align right --widthtype request --height 24 >/dev/null 2>&1 & pids+=($!)
fi
export WELBEVIO_LANGUAGETOOL_URL=http://127.0.0.1:8081 WELBEVIO_AI_URL=http://127.0.0.1:8081
export WELBEVIO_UPDATE_URL=http://127.0.0.1:8082/version.json
mono src/bin/Debug/net48/WelbeVio.exe "$@"
