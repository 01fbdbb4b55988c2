using System;
using System.Linq;
using System.Windows.Forms;

namespace QuestWorldLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A UninstallString do registro chama o launcher com --uninstall: desinstalar nunca instala.
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            {
                Desinstalar();
                return;
            }

            Iniciar();
            Application.Run(new JanelaPrincipal());
        }

        // Fora da pasta instalada (primeira execucao, baixado do site) o launcher se copia para la.
        internal static void Iniciar()
        {
            if (!Instalacao.RodandoDaPastaInstalada) Instalacao.InstalarLauncher();
            Atualizador.LimparRestos();
        }

        private static void Desinstalar()
        {
            if (MessageBox.Show("Remover o " + Instalacao.NomeJogo + " deste computador?", Instalacao.NomeJogo,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                Instalacao.Desinstalar();
                MessageBox.Show("O " + Instalacao.NomeJogo + " foi desinstalado.", Instalacao.NomeJogo);
                // Por ultimo: a espera do cmd.exe conta a partir daqui, com o launcher ja fechando.
                Instalacao.ApagarLauncherAoFechar();
            }
            catch (Exception e)
            {
                MessageBox.Show("Não foi possível desinstalar: " + e.Message, Instalacao.NomeJogo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
