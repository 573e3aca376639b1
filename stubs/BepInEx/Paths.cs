// Stand-in for BepInEx's Paths: not BepInEx; only what the mod calls. The host points it at a folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Stand-in only: the BepInEx folder the host runs in.
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
