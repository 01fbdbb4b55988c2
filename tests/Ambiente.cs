using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Todos os testes dividem a mesma pasta de instalacao: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestWorldLauncher.Tests
{
    // Atualizador e Instalacao leem QW_LAUNCHER_SITE e QW_LAUNCHER_PASTA uma vez, no construtor
    // estatico: Preparar os define antes de qualquer teste tocar essas classes.
    internal static class Ambiente
    {
        public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "qw-testes-" + Guid.NewGuid().ToString("N"));
        public static readonly string Downloads = Path.Combine(Raiz, "site", "downloads");
        public static readonly string Launcher = Path.Combine(Downloads, "QuestWorldLauncher.exe");
        public static readonly string Repositorio = AcharRepositorio(AppDomain.CurrentDomain.BaseDirectory);

        static Ambiente()
        {
            Directory.CreateDirectory(Downloads);
            File.WriteAllText(Launcher, "launcher novo");
            Environment.SetEnvironmentVariable("QW_LAUNCHER_PASTA", Raiz);
            Environment.SetEnvironmentVariable("QW_LAUNCHER_SITE", new Uri(Path.Combine(Raiz, "site") + "/").ToString());
        }

        // Pasta de instalacao vazia, como na primeira execucao.
        public static void Preparar()
        {
            if (Directory.Exists(Instalacao.Pasta)) Directory.Delete(Instalacao.Pasta, true);
            Directory.CreateDirectory(Instalacao.Pasta);
        }

        private static string AcharRepositorio(string pasta)
        {
            while (!File.Exists(Path.Combine(pasta, "stubs", "jogo.c"))) pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
            return pasta;
        }

        // Publica no site o zip do jogo (numa subpasta, com um item fora da lista de permitidos) e o
        // launcher.json que aponta o zip e o launcher novo por links relativos; le como a janela le.
        public static Task<Manifesto> Publicar(int build, bool comExe = true, string sha = null, string shaLauncher = null)
        {
            string pasta = Path.Combine(Raiz, "zip"), jogo = Path.Combine(pasta, "QuestWorldRPG");
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            Directory.CreateDirectory(Path.Combine(jogo, "QuestWorldRPG_Data"));
            if (comExe) File.WriteAllText(Path.Combine(jogo, Instalacao.ExeJogo), "jogo " + build);
            File.WriteAllText(Path.Combine(jogo, "QuestWorldRPG_Data", "dados.txt"), "build=" + build);
            File.WriteAllText(Path.Combine(jogo, "LEIAME.txt"), "fora da lista");
            string zip = Path.Combine(Downloads, "jogo-" + build + ".zip");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(pasta, zip);

            File.WriteAllText(Path.Combine(Downloads, "launcher.json"), "{\"build\": " + build + ", \"version\": \"1." + build + "\", " +
                "\"notes\": \"Notas\", \"notice\": \"Aviso\", \"url\": \"downloads/jogo-" + build + ".zip\", \"sha256\": \"" + (sha ?? Sha(zip)) + "\", " +
                "\"launcherBuild\": 4, \"launcherUrl\": \"downloads/QuestWorldLauncher.exe\", \"launcherSha256\": \"" + (shaLauncher ?? Sha(Launcher)) + "\", " +
                "\"news\": [{\"tag\": \"Evento\", \"date\": \"2026-12-01\", \"title\": \"Inverno\", \"text\": \"Neve\", \"items\": [\"Lobo\", \"Chapéu\"]}, {\"tag\": \"Correção\", \"title\": \"Loja\"}]}");
            return Atualizador.LerManifesto(CancellationToken.None);
        }

        public static string Sha(string arquivo)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arquivo))).Replace("-", "").ToLowerInvariant();
        }

        // O botao Instalar/Atualizar da janela.
        public static Task Instalar(Manifesto m)
        {
            return JanelaPrincipal.BaixarEInstalar(m, null, new Progress<string>(), CancellationToken.None);
        }

        public static string[] Conteudo()
        {
            return Directory.EnumerateFileSystemEntries(Instalacao.Pasta).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }
}
