/* Stand-in for the game QuestWorldRPG.exe (a Unity program that can't be had here): a native
   program, so that Instalacao.JogoAberto finds it by name and path under Mono. It writes a line
   to jogo-aberto.txt in its working folder, stays open about a minute, then exits. */
#include <stdio.h>
#include <time.h>
#include <unistd.h>

int main(void)
{
    FILE *f = fopen("jogo-aberto.txt", "a");
    if (!f) return 1;
    fprintf(f, "QuestWorld RPG aberto em %ld\n", (long)time(NULL));
    fclose(f);
    sleep(60);
    return 0;
}
