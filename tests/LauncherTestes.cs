/*
 * Launcher self-update and uninstall tests. The update test checks that the new exe replaces the
 * installed one and the old copy is kept until LimparRestos runs. The wrong-hash test checks that
 * a bad launcher hash leaves the installed launcher untouched and no extra files behind. The
 * uninstall test checks that only known files go, that save.dat survives, and that the launcher is
 * deleted by a cmd.exe from stubs found first on PATH.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuestWorldLauncher.Tests
{
    public class LauncherTestes
    {
        public LauncherTestes() { Ambiente.Preparar(); }

        [Fact]
        public async Task AtualizarLauncher_TrocaOExeEGuardaOAntigoAteOProximoInicio()
        {
            // O "launcher novo" e um assembly sem Main: o Mono o inicia e ele sai logo, sem mexer na pasta.
            File.Copy(typeof(LauncherTestes).Assembly.Location, Ambiente.Launcher, overwrite: true);
            Manifesto m = await Ambiente.Publicar(1);
            // Copies the running executable into the folder as the current launcher.
            Instalacao.InstalarLauncher();
            string antigo = Ambiente.Sha(Instalacao.CaminhoLauncher);

            // Replaces the exe, keeps the previous one as QuestWorldLauncher.old.exe and starts
            // the new one.
            await Atualizador.AtualizarLauncher(m, null, CancellationToken.None);

            Assert.Equal(Ambiente.Sha(Ambiente.Launcher), Ambiente.Sha(Instalacao.CaminhoLauncher));
            Assert.Equal(antigo, Ambiente.Sha(Path.Combine(Instalacao.Pasta, "QuestWorldLauncher.old.exe")));
            // The next start removes the old copy.
            Atualizador.LimparRestos();
            Assert.Equal(new[] { Instalacao.ExeLauncher }, Ambiente.Conteudo());
        }

        [Fact]
        public async Task AtualizarLauncher_ShaErrado_MantemOAtual()
        {
            Manifesto m = await Ambiente.Publicar(1, shaLauncher: new string('0', 64));
            Instalacao.InstalarLauncher();
            string atual = Ambiente.Sha(Instalacao.CaminhoLauncher);

            await Assert.ThrowsAsync<InvalidDataException>(() => Atualizador.AtualizarLauncher(m, null, CancellationToken.None));
            Assert.Equal(atual, Ambiente.Sha(Instalacao.CaminhoLauncher));
            // Neither a new nor an old launcher copy is left behind.
            Assert.Equal(new[] { Instalacao.ExeLauncher }, Ambiente.Conteudo());
        }

        [Fact]
        public async Task Desinstalar_ApagaSoOsItensConhecidosEOLauncherDepoisDeFechar()
        {
            await Ambiente.Instalar(await Ambiente.Publicar(1));
            Instalacao.InstalarLauncher();
            // A mix of known game files and leftovers; save.dat is the one name Desinstalar does
            // not know.
            foreach (string d in new[] { "MonoBleedingEdge", "D3D12", "_atualizacao" }) Directory.CreateDirectory(Path.Combine(Instalacao.Pasta, d));
            foreach (string f in new[] { "UnityPlayer.dll", "UnityCrashHandler64.exe", "baselib.dll", "GameAssembly.dll", "version.txt", "_download.zip", "QuestWorldLauncher.old.exe", "QuestWorldLauncher.new.exe", "save.dat" })
                File.WriteAllText(Path.Combine(Instalacao.Pasta, f), f);

            Instalacao.Desinstalar();
            // The launcher remains because it is still running; save.dat remains because it is
            // unknown.
            Assert.Equal(new[] { Instalacao.ExeLauncher, "save.dat" }, Ambiente.Conteudo());

            // O cmd.exe de stubs/ faz o papel do Windows: espera, apaga o exe e tenta a pasta (nao vazia).
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Ambiente.Repositorio, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Instalacao.ApagarLauncherAoFechar();
            // Polls for up to 100 × 100 ms = 10 s while the delayed cmd.exe deletes the exe; the
            // folder survives because save.dat is still in it.
            for (int i = 0; i < 100 && File.Exists(Instalacao.CaminhoLauncher); i++) Thread.Sleep(100);
            Assert.Equal(new[] { "save.dat" }, Ambiente.Conteudo());
        }
    }
}
