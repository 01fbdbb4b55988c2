#!/bin/bash
# Starts the launcher against the stand-ins: builds it, lays out the stand-in site (stubs/site.sh),
# serves it on 127.0.0.1 and runs the launcher under Mono in its test mode (QW_LAUNCHER_PASTA).
# Use: ./iniciar.sh [BUILD [LAUNCHERBUILD]]   or   ./iniciar.sh --uninstall (the installed launcher)
set -e
raiz=$(cd "$(dirname "$0")" && pwd)
porta=${PORTA:-8765}; site=${SITE:-/tmp/qw-site}
export QW_LAUNCHER_PASTA=${PASTA:-/tmp/qw-launcher} QW_LAUNCHER_SITE=http://127.0.0.1:$porta/
export PATH=$raiz/stubs:$PATH
[ "$1" = --uninstall ] && exec mono "$QW_LAUNCHER_PASTA/QuestWorldRPG/QuestWorldLauncher.exe" --uninstall

dotnet build "$raiz/src" -c Release -nologo -v q
"$raiz/stubs/site.sh" "$site" "${1:-1}" "$2"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null; then
    nohup python3 -m http.server "$porta" --bind 127.0.0.1 --directory "$site" >"$site.log" 2>&1 &
    echo $! >"$site.pid"
    sleep 1
fi
exec mono "$raiz/src/bin/Release/net48/QuestWorldLauncher.exe"
