// The example program: starts the plug-in as the game would, then runs the actions named on the
// command line and prints what happened.
//   dotnet run --project example -- [--bepinex DIR] [--katana PREFAB] [ACTION ...]
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Path.Combine(Path.GetTempPath(), "iaido_example", "BepInEx");
            string katana = "IaidoKatanaSteel";
            var actions = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--bepinex") root = args[++i];
                else if (args[i] == "--katana") katana = args[++i];
                else actions.Add(args[i]);
            }
            Host.Start(root, katana);
            foreach (GameObject item in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("IaidoKatana")))
            {
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Console.WriteLine("katana " + item.name + ": slash " + shared.m_damages.m_slash + ", block " + shared.m_blockPower);
            }
            Console.WriteLine("player holds " + Host.Player.GetRightItem()?.m_dropPrefab?.name);
            foreach (string action in actions)
            {
                Console.WriteLine("unknown action " + action);
                return 1;
            }
            return 0;
        }
    }
}
