#!/usr/bin/env bash
# Starts the site stand-in and the game in the plug-in host stand-in together; input lines are read from standard input.
# Usage: bash stubs/play.sh [un=NAME] [mip=URL]     Settings: SITE_URL (default http://localhost:8642/),
# SITE_DATA (the site's scores and plays), STORAGE (the plug-in's isolated storage).
set -euo pipefail
cd "$(dirname "$0")/.."
SITE_URL="${SITE_URL:-http://localhost:8642/}"
dotnet build SuperTowerDefense.sln -v quiet -nologo >&2
dotnet stubs/Site/bin/Debug/net10.0/Site.dll --url "$SITE_URL" ${SITE_DATA:+--data "$SITE_DATA"} < /dev/null >&2 &
site=$!
trap 'kill $site 2>/dev/null' EXIT
address="${SITE_URL#*://}"; address="${address%%/*}"
until (echo > "/dev/tcp/${address%:*}/${address##*:}") 2>/dev/null; do sleep 0.2; done
dotnet stubs/Host/bin/Debug/net10.0/Host.dll --site "$SITE_URL" ${STORAGE:+--storage "$STORAGE"} "$@"
