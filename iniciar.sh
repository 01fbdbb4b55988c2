#!/bin/bash
# Inicia o launcher contra os stand-ins: compila, monta o site (stubs/site.sh), serve em 127.0.0.1
# e roda o launcher no Mono, no modo de teste dele (QW_LAUNCHER_PASTA).
# Uso: ./iniciar.sh [BUILD [LAUNCHERBUILD]]   ou   ./iniciar.sh --uninstall (o launcher instalado)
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
