#!/usr/bin/env bash
# Starts the shell the way a person does: builds when needed, starts the site stand-in on port
# 5080 (serving ./shell-files), runs PressF8.exe with the arguments given (under xvfb-run when
# there is no DISPLAY) and stops the stand-in when the shell exits.
set -euo pipefail
cd "$(dirname "$0")"
exe=src/bin/Debug/net48/PressF8.exe
site=stubs/Site/bin/Debug/net48/Site.exe
if [ ! -f "$exe" ] || [ ! -f "$site" ] || [ -n "$(find src stubs -name '*.cs*' -not -path '*/obj/*' -newer "$exe")" ]; then
    dotnet build src/PressF8.csproj -nologo -v q
    dotnet build stubs/Site/Site.csproj -nologo -v q
    touch "$exe" "$site"
fi
mkdir -p shell-files
mono "$site" 5080 shell-files &
site_pid=$!
trap 'kill $site_pid 2>/dev/null' EXIT
for _ in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/5080) 2>/dev/null && break
    sleep 0.2
done
run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
"${run[@]}" mono "$exe" "$@"
