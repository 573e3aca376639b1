// The example program: starts the plug-in as the game would, then runs the actions named on the
// command line and prints what happened.
//   dotnet run --project example -- [--bepinex DIR] [--katana PREFAB] [ACTION ...]
// actions: swing, heavy, putaway, set=SECTION.KEY=VALUE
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
                if (action == "swing") Swing(3, false);
                else if (action == "heavy") Swing(1, true);
                else if (action == "putaway")
                {
                    Console.WriteLine("animator on " + ControllerOf(Host.Player) + "; putting the katana away");
                    Host.Player.HideHandItems();
                    Frames.Run(3f);
                    Console.WriteLine("animator on " + ControllerOf(Host.Player) + ", katana " + (Host.Player.GetRightItem() == null ? "put away" : "still in hand"));
                }
                else if (action.StartsWith("set") && action.Contains('='))
                {
                    string[] pair = action.Substring(4).Split('=', 2);
                    Host.Set(pair[0], pair[1]);
                    Console.WriteLine(pair[0] + " = " + pair[1]);
                }
                else
                {
                    Console.WriteLine("unknown action " + action);
                    return 1;
                }
            }
            return 0;
        }

        private static string ControllerOf(Player player) =>
            player.GetAnimator().runtimeAnimatorController is AnimatorOverrideController ? "the katana's override controller" : "the game's controller";

        // presses attack (or the heavy) `count` times at a creature in front and prints each swing
        private static void Swing(int count, bool heavy)
        {
            Player player = Host.Player;
            Character target = StandInWorld.SpawnCreature("Troll", player.transform.position + player.transform.forward * 1.5f, 5000f);
            for (int i = 0; i < count; i++)
            {
                float health = target.GetHealth(), stamina = player.GetStamina(), start = Time.time;
                Host.Press(attack: !heavy, secondary: heavy);
                Attack attack = player.m_currentAttack;
                Frames.Run(0.2f);
                Console.WriteLine((heavy ? "heavy" : "swing " + (i + 1)) + ": " + (attack == null ? "did not start" : "animation " + player.GetAnimator().GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip?.name));
                float hitAt = -1f;
                while (Time.time - start < 1.6f && (player.InAttack() || Time.time - start < 0.1f))
                {
                    Frames.Tick();
                    if (hitAt < 0f && target.GetHealth() < health) hitAt = Time.time - start;
                }
                Console.WriteLine("  hit at " + (hitAt < 0f ? "none" : hitAt.ToString("0.00") + " s") + ", damage " + (health - target.GetHealth()).ToString("0.0") + ", stamina used " + (stamina - player.GetStamina()).ToString("0.0"));
            }
            UnityEngine.Object.Destroy(target.gameObject);
            Frames.Tick();
        }
    }
}
