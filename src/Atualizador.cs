using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuestWorldLauncher
{
    /// <summary>
    /// Every field defaults to empty or 0, so a key missing from the manifest never leaves a null
    /// string.
    /// </summary>
    internal sealed class Manifesto
    {
        // Campos de downloads/launcher.json do site.
        public int Build;
        public string Versao = "";
        public string Notas = "";
        public string Aviso = "";
        public string UrlZip = "";
        public string Sha256 = "";
        public int LauncherBuild;
        public string UrlLauncher = "";
        public string Sha256Launcher = "";

        // Novidades do jogo, lidas do mesmo manifesto.
        public List<Noticia> Noticias = new List<Noticia>();
    }

    internal sealed class Noticia
    {
        public string Tag = "";
        public string Data = "";
        public string Titulo = "";
        public string Texto = "";
        public List<string> Itens = new List<string>();
    }

    internal static class Atualizador
    {
        /// <summary>
        /// Default base for the manifest and for relative links, and always the value written to
        /// URLInfoAbout in the registry.
        /// </summary>
        public const string Site = "https://site-do-jogo.example/";

        // QW_LAUNCHER_SITE aponta o launcher para outro site (teste local): vale para o manifesto
        // e para os links relativos dele.
        static readonly string SiteDados;
        public const int LauncherBuild = 3;
        private static string UrlManifesto { get { return SiteDados + "downloads/launcher.json"; } }

        static readonly HttpClient Http = CriarHttp();

        static Atualizador()
        {
            string site = Environment.GetEnvironmentVariable("QW_LAUNCHER_SITE");
            SiteDados = !string.IsNullOrEmpty(site) ? site.TrimEnd('/') + "/" : Site;
        }

        // TLS 1.2/1.3 e timeout longo: o zip do jogo e grande.
        private static HttpClient CriarHttp()
        {
            // This is process-wide and runs once, before the shared client sends its first
            // request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("QuestWorldLauncher/" + LauncherBuild);
            return http;
        }

        public static async Task<Manifesto> LerManifesto(CancellationToken cancelar)
        {
            // Mesma regra do Baixar: file:/// e caminho local sao lidos direto do disco. Na rede,
            // o ?t= evita receber um manifesto guardado em cache.
            Uri fonte = new Uri(UrlManifesto);
            // The ticks differ on every call, so each request has a distinct query string.
            byte[] bytes = fonte.IsFile
                ? File.ReadAllBytes(fonte.LocalPath)
                : await (await Http.GetAsync(UrlManifesto + "?t=" + DateTime.UtcNow.Ticks, cancelar)).EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
            // GetString keeps a leading byte order mark as U+FEFF. It is trimmed so it never
            // reaches the serializer.
            string json = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            var dados = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var m = new Manifesto
            {
                Build = Inteiro(dados, "build"),
                Versao = Texto(dados, "version"),
                Notas = Texto(dados, "notes"),
                Aviso = Texto(dados, "notice"),
                UrlZip = Absoluta(Texto(dados, "url")),
                Sha256 = Texto(dados, "sha256"),
                LauncherBuild = Inteiro(dados, "launcherBuild"),
                UrlLauncher = Absoluta(Texto(dados, "launcherUrl")),
                Sha256Launcher = Texto(dados, "launcherSha256")
            };
            // Tolerante: manifesto sem a chave news so nao mostra novidades.
            object nv;
            if (dados.TryGetValue("news", out nv))
            {
                // Only JSON arrays are read. Entries that are not objects are skipped by OfType.
                var lista = nv as System.Collections.IEnumerable;
                if (lista != null)
                    foreach (var o in lista.OfType<Dictionary<string, object>>())
                    {
                        var n = new Noticia
                        {
                            Tag = Texto(o, "tag"),
                            Data = Texto(o, "date"),
                            Titulo = Texto(o, "title"),
                            Texto = Texto(o, "text"),
                        };
                        object it;
                        if (o.TryGetValue("items", out it))
                        {
                            var itens = it as System.Collections.IEnumerable;
                            if (itens != null)
                                n.Itens.AddRange(itens.OfType<object>().Select(x => x.ToString()));
                        }
                        m.Noticias.Add(n);
                    }
            }

            // Only build and the game link are required. Launcher fields may be empty.
            if (m.Build <= 0 || string.IsNullOrEmpty(m.UrlZip))
                throw new InvalidDataException("launcher.json sem build ou sem link do jogo.");
            return m;
        }

        private static string Texto(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        private static int Inteiro(Dictionary<string, object> d, string k)
        {
            int n;
            // A missing or non-integer value gives 0. For example, "12" gives 12 and "abc" gives
            // 0.
            return int.TryParse(Texto(d, k), out n) ? n : 0;
        }
        private static string Absoluta(string url)
        {
            // A relative link like "downloads/a.zip" is appended to SiteDados. An absolute link is
            // kept as it is.
            return string.IsNullOrEmpty(url) ? "" : new Uri(new Uri(SiteDados), url).ToString();
        }

        public static async Task Baixar(string url, string destino, string sha256, IProgress<double> progresso, CancellationToken cancelar)
        {
            // file:// nao passa pelo HttpClient: o arquivo e lido direto do disco.
            Uri endereco = new Uri(url);
            // ResponseHeadersRead streams the body instead of buffering the whole zip in memory.
            using (var resposta = endereco.IsFile ? null : await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancelar))
            {
                if (resposta != null) resposta.EnsureSuccessStatusCode();
                // -1 when the server sends no Content-Length. No progress is reported then, but
                // the download still completes.
                long total = endereco.IsFile ? new FileInfo(endereco.LocalPath).Length : (resposta.Content.Headers.ContentLength ?? -1);
                using (Stream origem = endereco.IsFile ? File.OpenRead(endereco.LocalPath) : await resposta.Content.ReadAsStreamAsync())
                using (var arquivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    byte[] buffer = new byte[81920];
                    long lidos = 0;
                    int n;
                    while ((n = await origem.ReadAsync(buffer, 0, buffer.Length, cancelar)) > 0)
                    {
                        await arquivo.WriteAsync(buffer, 0, n, cancelar);
                        lidos += n;
                        // For example, 40960 of 81920 bytes reports 0.5.
                        if (total > 0) progresso?.Report((double)lidos / total);
                    }
                }
            }

            // Sem sha256 no manifesto o download nao e conferido; com ele, um arquivo diferente e apagado.
            if (!string.IsNullOrEmpty(sha256) && !string.Equals(Hash(destino), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(destino);
                throw new InvalidDataException("O download veio corrompido. Tente de novo.");
            }
        }

        private static string Hash(string arquivo)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(arquivo))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // Extrai o zip numa subpasta e promove -- nunca extrai direto em cima do jogo.
        public static void InstalarJogo(string zip, Manifesto m, IProgress<string> status)
        {
            string tmp = Path.Combine(Instalacao.Pasta, "_atualizacao");
            // ExtractToDirectory fails on files that already exist, so leftovers from an
            // interrupted run are removed first.
            if (Directory.Exists(tmp)) Instalacao.Apagar(tmp);
            Directory.CreateDirectory(tmp);

            status.Report("Extraindo arquivos...");
            ZipFile.ExtractToDirectory(zip, tmp);

            // O zip pode trazer o jogo na raiz ou dentro de uma subpasta.
            string origem = File.Exists(Path.Combine(tmp, Instalacao.ExeJogo))
                ? tmp
                : Directory.GetDirectories(tmp).FirstOrDefault(d => File.Exists(Path.Combine(d, Instalacao.ExeJogo)))
                  ?? throw new InvalidDataException("O zip baixado não tem o " + Instalacao.ExeJogo + ".");

            // So os itens da lista de permitidos (ItemPermitido) sao promovidos; o resto do zip e ignorado.
            var itens = Directory.EnumerateFileSystemEntries(origem)
                .Select(Path.GetFileName)
                .Where(Instalacao.ItemPermitido)
                .ToList();

            status.Report("Instalando...");
            foreach (string item in itens)
            {
                string de = Path.Combine(origem, item);
                string para = Path.Combine(Instalacao.Pasta, item);
                // Move fails if the destination exists, so the old item is deleted just before its
                // replacement is moved in.
                Instalacao.Apagar(para);
                if (Directory.Exists(de)) Directory.Move(de, para);
                else File.Move(de, para);
            }

            Instalacao.Apagar(tmp);
            // The record is written only after every item has moved, so BuildInstalado advances
            // only on a completed install.
            Instalacao.SalvarRegistro(m.Build, m.Versao, itens);
            Instalacao.Registrar(m.Versao);
        }

        public static async Task AtualizarLauncher(Manifesto m, IProgress<double> progresso, CancellationToken cancelar)
        {
            string novo = Path.Combine(Instalacao.Pasta, "QuestWorldLauncher.new.exe");
            string velho = Path.Combine(Instalacao.Pasta, "QuestWorldLauncher.old.exe");

            // The download and hash check come first. A failure here leaves the running exe
            // untouched.
            await Baixar(m.UrlLauncher, novo, m.Sha256Launcher, progresso, cancelar);

            // Um exe em execucao nao se apaga nem se sobrescreve, mas o Windows aceita renomear --
            // e o que faz o .new virar o exe das proximas vezes.
            if (File.Exists(velho)) Instalacao.Apagar(velho);
            // The .old file is deleted first because File.Move refuses an existing destination.
            File.Move(Instalacao.CaminhoLauncher, velho);
            File.Move(novo, Instalacao.CaminhoLauncher);

            // The new exe starts from the install folder, under the launcher's usual name.
            Process.Start(new ProcessStartInfo(Instalacao.CaminhoLauncher)
            {
                WorkingDirectory = Instalacao.Pasta,
                UseShellExecute = false,
            });
        }

        // O .old.exe de uma atualizacao anterior nao pode ser apagado enquanto estiver em execucao.
        public static void LimparRestos()
        {
            foreach (string nome in new[] { "QuestWorldLauncher.old.exe", "QuestWorldLauncher.new.exe", "_download.zip" })
            {
                string caminho = Path.Combine(Instalacao.Pasta, nome);
                // Any error is swallowed. A file that is still locked is tried again on the next
                // call.
                try { if (File.Exists(caminho)) Instalacao.Apagar(caminho); }
                catch { /* em uso agora; a proxima vez limpa */ }
            }
        }
    }
}
