using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace QuestWorldLauncher
{
    internal static class Proprio
    {
        public static string Executavel { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
    }
}
