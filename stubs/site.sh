#!/bin/bash
# Stand-in do site do jogo: monta SITE/downloads/ com o launcher.json (toda chave que
# Atualizador.LerManifesto le), o zip do jogo que ele aponta por link relativo (o jogo de jogo.c
# numa subpasta, com um item fora da lista de permitidos da Instalacao) e uma copia do launcher.
# Um LAUNCHERBUILD diferente do codigo compila essa copia com esse numero.
# Uso: stubs/site.sh SITE [BUILD [LAUNCHERBUILD]]; o python3 -m http.server serve SITE.
set -e
site=$1; build=${2:-1}
aqui=$(cd "$(dirname "$0")" && pwd); raiz=$(dirname "$aqui")
atual=$(grep -oP 'const int LauncherBuild = \K[0-9]+' "$raiz/src/Atualizador.cs"); lb=${3:-$atual}
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
jogo=$tmp/jogo/QuestWorldRPG; dl=$site/downloads
mkdir -p "$dl" "$jogo/QuestWorldRPG_Data"
gcc -O2 -o "$jogo/QuestWorldRPG.exe" "$aqui/jogo.c"
echo "build=$build" > "$jogo/QuestWorldRPG_Data/dados.txt"
echo "Leia-me do build $build" > "$jogo/LEIAME.txt"
rm -f "$dl"/*.zip
(cd "$tmp/jogo" && python3 -m zipfile -c "$dl/QuestWorldRPG-$build.zip" QuestWorldRPG)

exe=$raiz/src/bin/Release/net48/QuestWorldLauncher.exe
if [ "$lb" != "$atual" ]; then
    cp -r "$raiz/src" "$tmp/src" && rm -rf "$tmp/src/bin" "$tmp/src/obj"
    sed -i -E "s/(const int LauncherBuild = )[0-9]+/\1$lb/" "$tmp/src/Atualizador.cs"
    dotnet build "$tmp/src" -c Release -nologo -v q -o "$tmp/saida" >/dev/null
    exe=$tmp/saida/QuestWorldLauncher.exe
fi
cp "$exe" "$dl/QuestWorldLauncher.exe"

sha() { sha256sum "$1" | cut -d' ' -f1; }
cat > "$dl/launcher.json" <<JSON
{
  "build": $build,
  "version": "1.$build.0",
  "notes": "Build $build do QuestWorld RPG.",
  "notice": "Servidores em manutenção no domingo, das 2h às 4h.",
  "url": "downloads/QuestWorldRPG-$build.zip",
  "sha256": "$(sha "$dl/QuestWorldRPG-$build.zip")",
  "launcherBuild": $lb,
  "launcherUrl": "downloads/QuestWorldLauncher.exe",
  "launcherSha256": "$(sha "$dl/QuestWorldLauncher.exe")",
  "news": [
    { "tag": "Evento", "date": "2026-12-01", "title": "Festival de inverno",
      "text": "Neve na capital e missões novas.", "items": ["Missão: o lobo branco", "Chapéu de neve"] },
    { "tag": "Correção", "date": "2026-11-20", "title": "Build $build",
      "text": "Ajustes de equilíbrio.", "items": ["Espadas longas mais lentas", "Loja sem travamentos"] }
  ]
}
JSON
