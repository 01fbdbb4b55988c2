/*
 * Startup and manifest-reading tests, each starting from an empty install folder made in the
 * constructor. They check that Iniciar copies the running launcher in and clears a leftover
 * download. They check that every manifest field and news entry is read, with relative links
 * resolved against the site. They also check that a manifest without the game link is refused.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuestWorldLauncher.Tests
{
    public class InicioTestes
    {
        public InicioTestes() { Ambiente.Preparar(); }

        [Fact]
        public void Iniciar_ForaDaPasta_CopiaOLauncherELimpaRestos()
        {
            // A leftover from an interrupted download, which Iniciar must remove.
            File.WriteAllText(Path.Combine(Instalacao.Pasta, "_download.zip"), "resto");

            Program.Iniciar();

            Assert.Equal(Ambiente.Sha(Proprio.Executavel), Ambiente.Sha(Instalacao.CaminhoLauncher));
            // Only the copied launcher may remain in the folder.
            Assert.Equal(new[] { Instalacao.ExeLauncher }, Ambiente.Conteudo());
        }

        [Fact]
        public async Task LerManifesto_LeOsCamposEAsNovidades()
        {
            Manifesto m = await Ambiente.Publicar(7);

            Assert.Equal(new object[] { 7, "1.7", "Notas", "Aviso", 4 }, new object[] { m.Build, m.Versao, m.Notas, m.Aviso, m.LauncherBuild });
            // The relative link "downloads/jogo-7.zip" resolves against the site root to the zip
            // inside Downloads.
            Assert.Equal(new Uri(Path.Combine(Ambiente.Downloads, "jogo-7.zip")), new Uri(m.UrlZip));
            Assert.Equal(Ambiente.Sha(new Uri(m.UrlZip).LocalPath), m.Sha256);
            Assert.Equal(new Uri(Ambiente.Launcher), new Uri(m.UrlLauncher));
            Assert.Equal(Ambiente.Sha(Ambiente.Launcher), m.Sha256Launcher);
            Assert.Equal(2, m.Noticias.Count);
            Noticia n = m.Noticias[0];
            Assert.Equal(new[] { "Evento", "2026-12-01", "Inverno", "Neve" }, new[] { n.Tag, n.Data, n.Titulo, n.Texto });
            Assert.Equal(new[] { "Lobo", "Chapéu" }, n.Itens);
            // The second news item has no date in the JSON and reads back as an empty string.
            Assert.Equal(new[] { "Correção", "", "Loja" }, new[] { m.Noticias[1].Tag, m.Noticias[1].Data, m.Noticias[1].Titulo });
        }

        [Fact]
        public async Task LerManifesto_SemLinkDoJogo_Recusa()
        {
            // A manifest that has a build but no url.
            File.WriteAllText(Path.Combine(Ambiente.Downloads, "launcher.json"), "{\"build\": 2, \"version\": \"1.2\"}");

            var e = await Assert.ThrowsAsync<InvalidDataException>(() => Atualizador.LerManifesto(CancellationToken.None));
            Assert.Contains("sem build ou sem link do jogo", e.Message);
        }
    }
}
