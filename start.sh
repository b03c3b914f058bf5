#!/usr/bin/env bash
# Builds, starts the portal stand-in on a local port (PORT, default 5080) and the agent under Mono
# pointed at it; under xvfb-run where there is no display. The portal stops when the agent exits.
set -eu
cd "$(dirname "$0")"
port="${PORT:-5080}"
dotnet build --nologo -v q
mono stubs/Portal/bin/Debug/net48/Portal.exe "$port" &
trap 'kill $!' EXIT
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
NB_AI_SEO_PORTAL="http://127.0.0.1:$port" "${display[@]}" mono src/bin/Debug/net48/MilaLor-AI-SEO-Agent.exe
