/*
 * Reads the manifest once the window is shown, then fills the news box, the notice banner and the
 * status line from it. If the manifest announces a newer launcher build, the launcher replaces
 * itself and the window closes. The stored manifest m feeds Acao, which sets the button's label
 * and enabled state after every load and click. A click either opens the game or runs
 * BaixarEInstalar, with byte progress on the bar and step text on the status line. One
 * CancellationTokenSource, cancelled when the window closes, goes to every download.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuestWorldLauncher
{
    // Janela do launcher: novidades do site, linha de status, barra de progresso e um botao que
    // instala, atualiza ou abre o jogo.
    internal sealed class JanelaPrincipal : Form
    {
        /// <summary>
        /// Hidden until a manifest arrives with a non-empty notice.
        /// </summary>
        private readonly Label aviso = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 40, Visible = false, BackColor = Color.LightGoldenrodYellow, Padding = new Padding(8), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        private readonly TextBox novidades = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Lendo as novidades..." };
        private readonly ProgressBar barra = new ProgressBar { Dock = DockStyle.Bottom, Height = 18 };
        private readonly Button botao = new Button { Dock = DockStyle.Right, Width = 140 };
        private readonly CancellationTokenSource cancelar = new CancellationTokenSource();
        /// <summary>
        /// Null until Carregar succeeds, and it stays null if reading the manifest fails; Acao and
        /// MostrarBotao both accept null.
        /// </summary>
        private Manifesto m;

        public JanelaPrincipal()
        {
            Text = Instalacao.NomeJogo;
            ClientSize = new Size(640, 460);
            StartPosition = FormStartPosition.CenterScreen;

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(8) };
            rodape.Controls.Add(status);
            rodape.Controls.Add(botao);
            rodape.Controls.Add(barra);
            // WinForms docks the last-added control first, so the footer takes the bottom, then
            // the banner takes the top, and the Fill text box gets what is left; inside the footer
            // the bar docks first, then the button, then the status label.
            Controls.Add(novidades);
            Controls.Add(aviso);
            Controls.Add(rodape);

            // Before the manifest is read, m is null, so the button reads Jogar and is enabled
            // only for an installed game; otherwise it reads Instalar and stays disabled.
            MostrarBotao();
            botao.Click += async (s, e) => await Clicar();
            Shown += async (s, e) => await Carregar();
            FormClosed += (s, e) => cancelar.Cancel();
        }

        // O que o botao faz: sem manifesto, so um jogo ja instalado pode ser aberto.
        internal static string Acao(Manifesto m)
        {
            // Example: installed build 1 and manifest build 2 give Atualizar; with no manifest an
            // installed game always gives Jogar.
            if (!Instalacao.JogoInstalado) return "Instalar";
            return m != null && Instalacao.BuildInstalado < m.Build ? "Atualizar" : "Jogar";
        }

        private void MostrarBotao()
        {
            botao.Text = Acao(m);
            botao.Enabled = m != null || Instalacao.JogoInstalado;
        }

        private async Task Carregar()
        {
            try
            {
                m = await Atualizador.LerManifesto(cancelar.Token);
            }
            catch (Exception e)
            {
                // On failure m stays null, so the button keeps the state set in the constructor.
                if (!IsDisposed) status.Text = e.Message;
                return;
            }

            var texto = new StringBuilder();
            texto.AppendLine("Versão " + m.Versao).AppendLine(m.Notas).AppendLine();
            foreach (Noticia n in m.Noticias)
            {
                texto.AppendLine("[" + n.Tag + "] " + n.Data + " - " + n.Titulo).AppendLine(n.Texto);
                foreach (string item in n.Itens) texto.AppendLine("  • " + item);
                texto.AppendLine();
            }
            novidades.Text = texto.ToString();
            aviso.Text = m.Aviso;
            aviso.Visible = m.Aviso != "";
            status.Text = "Versão " + m.Versao + " disponível.";

            // On success the method returns without calling MostrarBotao because the window
            // closes; on failure the error is shown and the code falls through, so the current
            // game can still be played or installed.
            if (m.LauncherBuild > Atualizador.LauncherBuild)
            {
                try
                {
                    status.Text = "Atualizando o launcher...";
                    await Atualizador.AtualizarLauncher(m, Progresso(), cancelar.Token);
                    Close();
                    return;
                }
                catch (Exception e)
                {
                    if (IsDisposed) return;
                    status.Text = e.Message;
                }
            }
            MostrarBotao();
        }

        private IProgress<double> Progresso()
        {
            barra.Value = 0;
            // A Progress created on the UI thread runs its callbacks there. A fraction such as
            // 0.42 becomes 42 on the default 0–100 bar.
            return new Progress<double>(p => barra.Value = (int)(p * 100));
        }

        // Baixa o zip do manifesto para a pasta do jogo, instala fora da thread da janela e apaga o zip.
        internal static async Task BaixarEInstalar(Manifesto m, IProgress<double> progresso, IProgress<string> passos, CancellationToken cancelar)
        {
            // The zip lives inside the game folder, and the startup tests show LimparRestos
            // removing a leftover one.
            string zip = Path.Combine(Instalacao.Pasta, "_download.zip");
            await Atualizador.Baixar(m.UrlZip, zip, m.Sha256, progresso, cancelar);
            // Extraction runs on a pool thread so the window keeps responding; step text returns
            // to the UI through the caller's Progress.
            await Task.Run(() => Atualizador.InstalarJogo(zip, m, passos));
            // Reached only if download and install both succeed; after a failed install the zip
            // stays in the folder.
            Instalacao.Apagar(zip);
            PermitirExecucao(Instalacao.CaminhoJogo);
        }

        // No Windows nao ha bit de execucao; no Mono o zip extraido chega sem ele e o jogo nao abriria.
        private static void PermitirExecucao(string exe)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                using (var p = Process.Start(new ProcessStartInfo("chmod", "+x \"" + exe + "\"") { UseShellExecute = false })) p.WaitForExit();
        }

        private async Task Clicar()
        {
            // Computed before the running-game check so the message can name the blocked action,
            // e.g. "Feche o jogo para atualizar.".
            string acao = Acao(m);
            if (Instalacao.JogoAberto())
            {
                status.Text = acao == "Jogar" ? "O jogo já está aberto." : "Feche o jogo para " + acao.ToLowerInvariant() + ".";
                return;
            }

            // Blocks a second click while work is in progress; MostrarBotao at the end sets the
            // state again, on success or failure.
            botao.Enabled = false;
            try
            {
                if (acao == "Jogar")
                {
                    Instalacao.AbrirJogo();
                    status.Text = "Bom jogo!";
                }
                else
                {
                    // Only reached with a manifest, because without one the button either reads
                    // Jogar or is disabled.
                    status.Text = "Baixando a versão " + m.Versao + "...";
                    await BaixarEInstalar(m, Progresso(), new Progress<string>(t => status.Text = t), cancelar.Token);
                    status.Text = "Versão " + m.Versao + " instalada.";
                }
            }
            catch (Exception e)
            {
                if (IsDisposed) return;
                status.Text = e.Message;
            }
            MostrarBotao();
        }
    }
}
