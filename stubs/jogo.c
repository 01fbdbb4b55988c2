/* Stand-in do jogo QuestWorldRPG.exe (um programa Unity que nao se tem aqui): nativo, para que
   Instalacao.JogoAberto o ache pelo nome e pelo caminho no Mono. Escreve uma linha em
   jogo-aberto.txt na pasta de trabalho, fica aberto cerca de um minuto e sai. */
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
