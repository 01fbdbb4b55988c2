/*
 * Gives the launcher's own executable path, which Instalacao compares and copies when installing.
 */
namespace QuestWorldLauncher
{
    internal static class Proprio
    {
        public static string Executavel { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
    }
}
