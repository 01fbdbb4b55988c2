/*
 * Game install tests on an emptied folder. They run a full install followed by an update. They
 * check that a download with the wrong hash is deleted and that a zip missing the game exe is
 * refused without promoting anything. They check that Instalacao.Apagar refuses any path that is
 * not inside the install folder. They also compile a native program from stubs/jogo.c to confirm
 * that AbrirJogo starts it and JogoAberto sees it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuestWorldLauncher.Tests
{
    public class JogoTestes
    {
        public JogoTestes() { Ambiente.Preparar(); }

        [Fact]
        public async Task InstalarEAtualizar_PromoveSoOsPermitidosEGravaOBuild()
        {
            Manifesto m1 = await Ambiente.Publicar(1);
            // In an empty folder the answer is Instalar, whatever the manifest says.
            Assert.Equal("Instalar", JanelaPrincipal.Acao(m1));

            await Ambiente.Instalar(m1);
            // The zip's QuestWorldRPG subfolder is flattened into the install folder. LEIAME.txt,
            // which is outside the allowed list, is not promoted, and instalacao.txt is added.
            Assert.Equal(new[] { "QuestWorldRPG.exe", "QuestWorldRPG_Data", "instalacao.txt" }, Ambiente.Conteudo());
            Assert.Equal(1, Instalacao.BuildInstalado);
            Assert.Equal("Jogar", JanelaPrincipal.Acao(m1));

            Manifesto m2 = await Ambiente.Publicar(2);
            Assert.Equal("Atualizar", JanelaPrincipal.Acao(m2));
            await Ambiente.Instalar(m2);
            Assert.Equal(2, Instalacao.BuildInstalado);
            // The update overwrites the data file that build 1 wrote.
            Assert.Equal("build=2", File.ReadAllText(Path.Combine(Instalacao.Pasta, "QuestWorldRPG_Data", "dados.txt")));
            Assert.Equal("Jogar", JanelaPrincipal.Acao(m2));
            // Without a manifest, an installed game can only be played.
            Assert.Equal("Jogar", JanelaPrincipal.Acao(null));
        }

        [Fact]
        public async Task Baixar_ShaErrado_ApagaODownload()
        {
            // The manifest publishes a hash that does not match the zip.
            Manifesto m = await Ambiente.Publicar(3, sha: new string('0', 64));
            string zip = Path.Combine(Instalacao.Pasta, "_download.zip");

            var e = await Assert.ThrowsAsync<InvalidDataException>(() => Atualizador.Baixar(m.UrlZip, zip, m.Sha256, null, CancellationToken.None));
            Assert.Equal("O download veio corrompido. Tente de novo.", e.Message);
            // The mismatched file is deleted, so nothing corrupt is left for a later install.
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public async Task InstalarJogo_ZipSemOExe_RecusaENaoPromoveNada()
        {
            Manifesto m = await Ambiente.Publicar(4, comExe: false);

            await Assert.ThrowsAsync<InvalidDataException>(() => Ambiente.Instalar(m));
            // The staging folder and the zip remain, but nothing is promoted and the installed
            // build stays 0.
            Assert.Equal(new[] { "_atualizacao", "_download.zip" }, Ambiente.Conteudo());
            Assert.Equal(0, Instalacao.BuildInstalado);
        }

        [Fact]
        public void Apagar_ForaDaPasta_Recusa()
        {
            string fora = Path.Combine(Ambiente.Raiz, "fora.txt");
            File.WriteAllText(fora, "nao apagar");

            // The three paths are a plain file outside the folder, a path whose ".." leads outside
            // it, and the folder itself; the two asserts below confirm nothing was deleted.
            Assert.Throws<InvalidOperationException>(() => Instalacao.Apagar(fora));
            Assert.Throws<InvalidOperationException>(() => Instalacao.Apagar(Path.Combine(Instalacao.Pasta, "..", "fora.txt")));
            Assert.Throws<InvalidOperationException>(() => Instalacao.Apagar(Instalacao.Pasta));
            Assert.True(File.Exists(fora));
            Assert.True(Directory.Exists(Instalacao.Pasta));
        }

        [Fact]
        public void AbrirJogo_AbreNaPastaDoJogoEJogoAbertoOVe()
        {
            // O jogo de verdade nao existe aqui: o stand-in nativo de stubs/jogo.c faz as vezes dele.
            using (var gcc = Process.Start("gcc", "-o \"" + Instalacao.CaminhoJogo + "\" \"" + Path.Combine(Ambiente.Repositorio, "stubs", "jogo.c") + "\""))
                gcc.WaitForExit();
            Assert.False(Instalacao.JogoAberto());
            string marca = Path.Combine(Instalacao.Pasta, "jogo-aberto.txt");
            try
            {
                Instalacao.AbrirJogo();
                // Polls for up to 50 × 100 ms = 5 s for the marker file that the compiled program
                // writes into the install folder.
                for (int i = 0; i < 50 && !File.Exists(marca); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marca));
                Assert.True(Instalacao.JogoAberto());
            }
            finally
            {
                // Killing by process name means no game process outlives the test, even when an
                // assert fails.
                foreach (var p in Process.GetProcessesByName("QuestWorldRPG")) p.Kill();
            }
        }
    }
}
