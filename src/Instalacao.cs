using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace QuestWorldLauncher
{
    // O launcher instala, atualiza, abre, cria atalho e desinstala; o jogo nao mexe no proprio exe.
    internal static class Instalacao
    {
        public const string NomeJogo = "QuestWorld RPG";
        public const string ExeJogo = "QuestWorldRPG.exe";
        public const string ExeLauncher = "QuestWorldLauncher.exe";

        // Tudo que o instalador coloca na pasta. Desinstalar apaga APENAS estes itens -- nunca a
        // pasta inteira, porque ela pode ter mais coisa que o jogo.
        private static readonly string[] ItensPermitidos =
        {
            ExeJogo, "QuestWorldRPG_Data", "MonoBleedingEdge", "D3D12",
            "UnityPlayer.dll", "UnityCrashHandler64.exe", "baselib.dll", "GameAssembly.dll",
        };

        private const string NomePasta = "QuestWorldRPG";
        private const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuestWorldRPG";
        private const string ArquivoRegistro = "instalacao.txt";

        // Per-user: instala em %LocalAppData%, sem UAC. A chave HKCU deixa o jogo aparecer em
        // "Adicionar ou Remover Programas" do proprio usuario.
        //
        // QW_LAUNCHER_PASTA reaponta a instalacao para um lugar descartavel e desliga atalho e
        // registro -- sem isso, testar o launcher instalaria o jogo de verdade na maquina de quem
        // revisa o codigo.
        public static string Pasta { get; }
        /// <summary>
        /// This reads the variable on every call. Pasta is fixed once, in the static constructor.
        /// </summary>
        private static bool Teste { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QW_LAUNCHER_PASTA")); } }

        static Instalacao()
        {
            string base_ = Environment.GetEnvironmentVariable("QW_LAUNCHER_PASTA");
            Pasta = !string.IsNullOrEmpty(base_)
                ? Path.Combine(base_, NomePasta)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", NomePasta);
        }

        public static string CaminhoLauncher { get { return Path.Combine(Pasta, ExeLauncher); } }
        public static string CaminhoJogo { get { return Path.Combine(Pasta, ExeJogo); } }

        public static bool JogoInstalado { get { return File.Exists(CaminhoJogo); } }
        public static bool RodandoDaPastaInstalada
        {
            // Both paths are normalized and compared ignoring case, as Windows paths are.
            get { return string.Equals(Path.GetFullPath(Proprio.Executavel), Path.GetFullPath(CaminhoLauncher), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Bare names only, ignoring case. For example, "unityplayer.dll" passes, but
        /// "sub\UnityPlayer.dll" does not.
        /// </summary>
        public static bool ItemPermitido(string nome) { return ItensPermitidos.Contains(nome, StringComparer.OrdinalIgnoreCase); }

        // Trava: so se apaga dentro da pasta do jogo, e a pasta tem de ter o nome esperado.
        public static void GarantirDentroDaPasta(string caminho)
        {
            // The trailing separator makes a sibling such as "...\QuestWorldRPG2\a" fail the
            // prefix test. The folder itself also fails, so it can never be deleted here.
            string pasta = Path.GetFullPath(Pasta).TrimEnd('\\') + Path.DirectorySeparatorChar;
            string alvo = Path.GetFullPath(caminho);

            if (!alvo.StartsWith(pasta, StringComparison.OrdinalIgnoreCase) || alvo.Length <= pasta.Length)
                throw new InvalidOperationException("Recusado: " + alvo + " está fora da pasta do jogo.");
            // This blocks deletion when an environment override points Pasta at a folder with
            // another name.
            if (!Path.GetFileName(Path.GetFullPath(Pasta).TrimEnd('\\')).Equals(NomePasta, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Recusado: pasta do jogo inesperada.");
        }

        public static void Apagar(string caminho)
        {
            GarantirDentroDaPasta(caminho);
            // A path that does not exist is ignored without error.
            if (Directory.Exists(caminho)) Directory.Delete(caminho, recursive: true);
            else if (File.Exists(caminho)) File.Delete(caminho);
        }

        // Build instalado = registro escrito na instalacao. Sem o arquivo (instalacao feita antes
        // dele), conta como build 0 -- o launcher oferece atualizar e a atualizacao grava o registro.
        public static int BuildInstalado
        {
            get
            {
                string arq = Path.Combine(Pasta, ArquivoRegistro);
                // If the exe is missing, the result is 0 even when the record exists, so a partial
                // install is offered an update.
                if (!File.Exists(arq) || !JogoInstalado) return 0;
                string linha = File.ReadLines(arq).FirstOrDefault(l => l.StartsWith("build="));
                int n;
                // Substring(6) skips "build=". For example, "build=42" gives 42.
                return linha != null && int.TryParse(linha.Substring(6), out n) ? n : 0;
            }
        }

        public static void SalvarRegistro(int build, string versao, System.Collections.Generic.IEnumerable<string> itens)
        {
            var linhas = new System.Collections.Generic.List<string>
            {
                "build=" + build,
                "versao=" + versao,
            };
            linhas.AddRange(itens.Select(i => "item=" + i));
            File.WriteAllLines(Path.Combine(Pasta, ArquivoRegistro), linhas);
        }

        public static void InstalarLauncher()
        {
            Directory.CreateDirectory(Pasta);
            File.Copy(Proprio.Executavel, CaminhoLauncher, overwrite: true);
            CriarAtalhos();
            // null keeps any existing DisplayVersion, because it is only written when a version is
            // given.
            Registrar(null);
        }

        public static void CriarAtalhos()
        {
            if (Teste) return;

            // Acesso tardio: WshShell e uma automacao COM -- chamada direta exigiria referencia de interop.
            Type tipoShell = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(tipoShell);
            CriarAtalho(tipoShell, shell, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NomeJogo + ".lnk"));
            CriarAtalho(tipoShell, shell, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NomeJogo + ".lnk"));
        }

        private static void CriarAtalho(Type tipoShell, object shell, string arquivo)
        {
            object atalho = tipoShell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { arquivo });
            Type tipoAtalho = atalho.GetType();
            tipoAtalho.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { CaminhoLauncher });
            tipoAtalho.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { Pasta });
            // ",0" selects the first icon resource inside the exe.
            tipoAtalho.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { CaminhoLauncher + ",0" });
            tipoAtalho.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, atalho, new object[] { "Jogar " + NomeJogo });
            tipoAtalho.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, atalho, null);
        }

        public static void Registrar(string versao)
        {
            if (Teste) return;

            using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar))
            {
                chave.SetValue("DisplayName", NomeJogo);
                if (versao != null) chave.SetValue("DisplayVersion", versao);
                chave.SetValue("Publisher", NomeJogo);
                chave.SetValue("DisplayIcon", CaminhoLauncher);
                chave.SetValue("InstallLocation", Pasta);
                chave.SetValue("UninstallString", "\"" + CaminhoLauncher + "\" --uninstall");
                chave.SetValue("URLInfoAbout", Atualizador.Site);
                chave.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                chave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                chave.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                // Tamanho estimado: soma dos arquivos desta pasta, em KB.
                long kb = !Directory.Exists(Pasta) ? 0
                    : new DirectoryInfo(Pasta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
                // The value is clamped because the registry value is a 32-bit DWord.
                chave.SetValue("EstimatedSize", (int)Math.Min(kb, int.MaxValue), RegistryValueKind.DWord);
            }
        }

        // O jogo esta aberto se algum processo com o nome do exe roda a partir desta pasta.
        public static bool JogoAberto()
        {
            string nome = Path.GetFileNameWithoutExtension(ExeJogo);
            Process[] processos = Process.GetProcessesByName(nome);
            bool aberto = processos.Any(p =>
            {
                try { return string.Equals(p.MainModule?.FileName, CaminhoJogo, StringComparison.OrdinalIgnoreCase); }
                catch { return true; }   // sem direito de ler o caminho (processo de outro usuario): assume aberto -- e o lado seguro para o botao.
            });
            // Process objects hold handles, so each one is disposed after the check.
            foreach (Process p in processos) p.Dispose();
            return aberto;
        }

        public static void AbrirJogo()
        {
            Process.Start(new ProcessStartInfo(CaminhoJogo) { WorkingDirectory = Pasta, UseShellExecute = false });
        }

        // Apaga so os itens conhecidos, os atalhos e a chave de desinstalacao; o exe do launcher,
        // que esta rodando, fica para ApagarLauncherAoFechar.
        public static void Desinstalar()
        {
            foreach (string nome in ItensPermitidos)
                Apagar(Path.Combine(Pasta, nome));
            // version.txt is also removed on uninstall, though this code never writes it.
            foreach (string extra in new[] { ArquivoRegistro, "version.txt", "_atualizacao", "_download.zip", "QuestWorldLauncher.old.exe", "QuestWorldLauncher.new.exe" })
            {
                string caminho = Path.Combine(Pasta, extra);
                if (File.Exists(caminho) || Directory.Exists(caminho)) Apagar(caminho);
            }

            if (!Teste)
            {
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NomeJogo + ".lnk");
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NomeJogo + ".lnk");
                // Shortcuts sit outside Pasta, so they are deleted directly. Apagar would refuse
                // them.
                if (File.Exists(desktop)) File.Delete(desktop);
                if (File.Exists(menu)) File.Delete(menu);
                Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, throwOnMissingSubKey: false);
            }
        }

        // Depois que este processo fechar: um .cmd espera alguns segundos (ping) e apaga o proprio
        // exe e a pasta, se ela tiver ficado vazia.
        public static void ApagarLauncherAoFechar()
        {
            GarantirDentroDaPasta(CaminhoLauncher);
            // Four pings leave about three seconds for this process to exit. rmdir without /s
            // removes the folder only if it is empty.
            string cmd = "/c ping -n 4 127.0.0.1 >nul & del /f /q \"" + CaminhoLauncher + "\" & rmdir \"" + Pasta + "\"";
            // The temp working directory keeps cmd from holding Pasta as its current directory,
            // which would block the rmdir.
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }
    }
}
