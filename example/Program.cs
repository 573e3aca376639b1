// The example program: starts the plug-in as the game would, then runs the actions named on the
// command line and prints what happened.
//   dotnet run --project example -- [--bepinex DIR] [--katana PREFAB] [ACTION ...]
// actions: swing, heavy, parry, parry-late, parry-ranged, chop, thunderclap, thunderclap-dodge, ranbu, stance, stance-run, looks, putaway, set=SECTION.KEY=VALUE
using System;
using System.IO;
using System.Linq;
using Iaido_Katana;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Reads the command line into a BepInEx folder, a katana prefab and a list of actions, starts
    /// the host so the plug-in loads and the player holds that katana, prints each katana's stats,
    /// then runs the actions in order on the same player and world. Actions drive the game only
    /// through Host.Press, Host.Hit, Host.Set and Frames, and they print health, stamina, animator
    /// state and played sounds read back afterwards. Parry and Swing destroy what they spawn, but
    /// other actions leave creatures, trees and walls behind, so later actions in one run share
    /// that world.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 0 once every action has run, or 1 at the first unknown action, leaving the rest
        /// unrun.
        /// </summary>
        public static int Main(string[] args)
        {
            // Without --bepinex the plug-in's config files go under the temp folder.
            string root = Path.Combine(Path.GetTempPath(), "iaido_example", "BepInEx");
            string katana = "IaidoKatanaSteel";
            var actions = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag takes the next argument as its value, and ++i moves past it so that
                // value is not read as an action.
                if (args[i] == "--bepinex") root = args[++i];
                else if (args[i] == "--katana") katana = args[++i];
                else actions.Add(args[i]);
            }
            Host.Start(root, katana);
            // Lists every ObjectDB item whose name starts with IaidoKatana, which exist once
            // Host.Start has raised the prefabs-available event.
            foreach (GameObject item in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("IaidoKatana")))
            {
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Console.WriteLine("katana " + item.name + ": slash " + shared.m_damages.m_slash + ", block " + shared.m_blockPower);
            }
            // The null-conditionals print an empty name when the right hand is empty.
            Console.WriteLine("player holds " + Host.Player.GetRightItem()?.m_dropPrefab?.name);
            foreach (string action in actions)
            {
                // Prefix and Contains tests let one word carry flags: "parry-late" becomes
                // Parry(true, false) and "thunderclap-dodge" becomes Thunderclap(true).
                if (action == "swing") Swing(3, false);
                else if (action == "heavy") Swing(1, true);
                else if (action == "chop") Chop();
                else if (action == "ranbu") Ranbu();
                else if (action.StartsWith("thunderclap")) Thunderclap(action.Contains("dodge"));
                else if (action.StartsWith("parry")) Parry(action.Contains("late"), action.Contains("ranged"));
                else if (action.StartsWith("stance"))
                {
                    Console.WriteLine("before: " + Pose());
                    // The label below counts these 90 one-frame presses as 1.5 s.
                    for (int i = 0; i < 90; i++) Host.Press(run: action == "stance-run");
                    Console.WriteLine("after 1.5 s" + (action == "stance-run" ? " running: " : ": ") + Pose());
                }
                else if (action == "looks") Looks();
                else if (action == "putaway")
                {
                    Console.WriteLine("animator on " + ControllerOf(Host.Player) + "; putting the katana away");
                    // The three seconds of frames give the put-away time to finish before the
                    // controller and hand are checked again.
                    Host.Player.HideHandItems();
                    Frames.Run(3f);
                    Console.WriteLine("animator on " + ControllerOf(Host.Player) + ", katana " + (Host.Player.GetRightItem() == null ? "put away" : "still in hand"));
                }
                else if (action.StartsWith("set") && action.Contains('='))
                {
                    // Substring(4) drops "set=", and splitting into at most 2 keeps any later '='
                    // in the value: "set=General.Volume=0.5" gives "General.Volume" and "0.5".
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

        // blocks, then an attacker in front hits the player (late: after the window); prints the counter's hits
        private static void Parry(bool late, bool ranged)
        {
            Player player = Host.Player;
            Character[] creatures = Host.ParryScene(ranged);
            float window = Katana.ParryWindow(player), health = player.GetHealth();
            // Marks where this action's sounds begin in AudioSource.Played, so the loop at the end
            // prints only the new ones.
            int played = AudioSource.Played.Count;
            Console.WriteLine("parry window " + (window * 1000f).ToString("0") + " ms with " + player.GetRightItem().m_dropPrefab.name);
            // Block is held for half the window, or for the window plus 0.1 s when late, stepping
            // by each frame's deltaTime; a 0.15 s window means 0.075 s or 0.25 s of blocking
            // before the hit.
            for (float t = 0f; t < (late ? window + 0.1f : window * 0.5f); t += Time.deltaTime) Host.Press(block: true);
            // A 40 blunt hit from the attacker in front, ranged when an archer shot is wanted.
            Host.Hit(creatures[0], player, 40f, ranged);
            Console.WriteLine((ranged ? "arrow" : "hit") + " blocked " + (late ? "late" : "in the window") + ", player took " + (health - player.GetHealth()).ToString("0.0"));
            // Ninety more frames let the counter play out, with block still held for the first
            // ten.
            for (int i = 0; i < 90; i++) Host.Press(block: i < 10);
            foreach (Character c in creatures)
            {
                // ParryScene spawns every creature with 800 health, so 800 minus health is the
                // damage the counter dealt.
                Console.WriteLine("  " + c.name + ": damage " + (800f - c.GetHealth()).ToString("0.0"));
                UnityEngine.Object.Destroy(c.gameObject);
            }
            foreach (AudioPlay play in AudioSource.Played.Skip(played))
                Console.WriteLine("  sound " + play.Clip + " at volume " + play.Volume.ToString("0.00"));
            // One more frame lets the queued Destroy calls take effect before the next action.
            Frames.Tick();
        }

        // trees around a parry: one in reach, one behind a wall, one of a tier above the katana's; then the heavy
        private static void Chop()
        {
            string[] names = { "tree in reach", "tree behind a wall", "tree of tier 10" };
            TreeBase[] trees = Host.ChopScene();
            // Healths are taken before the parry and heavy so the printed chop damage is what
            // those two did.
            var health = trees.Select(t => t.m_health).ToArray();
            Parry(false, false);
            Swing(1, true);
            // A destroyed tree tests false through Unity's object bool, which prints as felled.
            for (int i = 0; i < trees.Length; i++)
                Console.WriteLine("  " + names[i] + ": " + (trees[i] ? "chop damage " + (health[i] - trees[i].m_health).ToString("0.0") : "felled"));
        }

        // the heavy of the Flametal Katana (--katana IaidoKatanaFlametal) with creatures on the way, one aside, a tree and a wall
        private static void Thunderclap(bool dodge)
        {
            Player player = Host.Player;
            // The start position and facing are kept so the dash can be measured along the
            // original forward.
            Vector3 at = player.transform.position, ahead = player.transform.forward;
            var (creatures, tree) = Host.ThunderclapScene();
            float treeHealth = tree.m_health, stamina = player.GetStamina();
            // A single frame with the secondary pressed starts the heavy, and its stamina cost is
            // printed at once.
            Host.Press(secondary: true);
            Console.WriteLine("thunderclap: stamina used " + (stamina - player.GetStamina()).ToString("0.0"));
            // 300 frames follow; with dodge the dodge is pressed only on frame 30, and the
            // position prints every 30 frames, labelled in seconds as i / 60.
            for (int i = 0; i < 300; i++)
            {
                Host.Press(dodge: dodge && i == 30);
                if (i % 30 == 0) Console.WriteLine("  " + (i / 60f).ToString("0.0") + " s: player at " + player.transform.position.ToString("F2"));
            }
            // The dot product keeps only the distance along the first forward, so sideways drift
            // does not count.
            float travelled = Vector3.Dot(player.transform.position - at, ahead);
            Console.WriteLine("  dash ended " + travelled.ToString("0.0") + " m ahead" + (travelled > 9f ? ", short of the wall at 10 m" : ""));
            // ThunderclapScene gives each creature 2000 health, so the difference is the damage
            // taken.
            foreach (Character c in creatures) Console.WriteLine("  " + c.name + ": damage " + (2000f - c.GetHealth()).ToString("0.0"));
            Console.WriteLine("  tree on the way: " + (tree ? "chop damage " + (treeHealth - tree.m_health).ToString("0.0") : "felled"));
        }

        // the heavy of the Thunderblood Katana (--katana IaidoKatanaThunderblood) among creatures and trees
        private static void Ranbu()
        {
            Player player = Host.Player;
            Vector3 at = player.transform.position, ahead = player.transform.forward;
            var creatures = new[]
            {
                StandInWorld.SpawnCreature("Fuling at 3 m", at + ahead * 3f, 3000f),
                StandInWorld.SpawnCreature("Seeker at 6 m", at + Quaternion.Euler(0f, 20f, 0f) * ahead * 6f, 3000f),
                StandInWorld.SpawnCreature("Lox behind", at - ahead * 4f, 3000f)
            };
            TreeBase tree = StandInWorld.SpawnTree(at + Quaternion.Euler(0f, -20f, 0f) * ahead * 4f, 0);
            float treeHealth = tree.m_health, stamina = player.GetStamina();
            int from = AudioSource.Played.Count;
            Host.Press(secondary: true);
            Console.WriteLine("ranbu: stamina used " + (stamina - player.GetStamina()).ToString("0.0"));
            // Health before the loop, so the line on frame 61 shows what the hit on frame 60 took
            // after that frame applied it.
            float taken = player.GetHealth();
            for (int i = 0; i < 360; i++)
            {
                if (i == 60) Host.Hit(creatures[0], player, 20f);
                if (i == 61) Console.WriteLine("  a 20 hit during it took " + (taken - player.GetHealth()).ToString("0.0"));
                Host.Press();
            }
            // Each ranbu creature was spawned with 3000 health.
            foreach (Character c in creatures) Console.WriteLine("  " + c.name + ": damage " + (3000f - c.GetHealth()).ToString("0.0"));
            Console.WriteLine("  tree: " + (tree ? "chop damage " + (treeHealth - tree.m_health).ToString("0.0") : "felled"));
        }

        // where the right hand, the katana and the upper spine are, in the player's own space
        private static string Pose()
        {
            // The bones are found by name and turned into the player's own space with
            // InverseTransformPoint.
            Transform root = Host.Player.transform, hand = Bone("RightHand"), spine = Bone("Spine2");
            Transform attach = Host.Player.GetComponentInChildren<VisEquipment>().m_rightHand;
            // The katana is the first child of the right-hand attach point, or null when it has
            // none.
            GameObject katana = attach.childCount > 0 ? attach.GetChild(0).gameObject : null;
            // The chest turn is the spine's rotation relative to the body root, read as its y
            // Euler angle.
            return "right hand " + root.InverseTransformPoint(hand.position).ToString("F2") + ", katana " + (katana ? root.InverseTransformPoint(katana.transform.position).ToString("F2") + " pointing " + root.InverseTransformDirection(katana.transform.up).ToString("F2") : "none") + ", chest turned " + (Quaternion.Inverse(root.rotation) * spine.rotation).eulerAngles.y.ToString("0") + " degrees";
        }

        /// <summary>
        /// First throws if the player has no bone of that name.
        /// </summary>
        private static Transform Bone(string name) => Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == name);

        // each katana's model and what the base weapon shows, then the effect objects alive while a parry plays out
        private static void Looks()
        {
            foreach (string prefab in new[] { "IaidoKatanaSteel", "IaidoKatanaFlametal", "IaidoKatanaThunderblood" })
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                // Inactive children are searched too; an item without a child named "katana" is
                // reported as the tinted base weapon.
                Transform model = item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "katana");
                Mesh mesh = model ? model.GetComponent<MeshFilter>().sharedMesh : null;
                // Faces are the triangle index count over 3; the hidden count is the item's
                // disabled MeshRenderers.
                Console.WriteLine(prefab + ": " + (mesh ? "model " + mesh.vertexCount + " vertices, " + mesh.triangles.Length / 3 + " faces" : "tinted base weapon")
                    + ", " + item.GetComponentsInChildren<MeshRenderer>(true).Count(r => !r.enabled) + " base renderers hidden");
            }
            Host.Press(block: true);
            // The Draugr stands 1.5 m along the player's forward from the world origin, in front
            // of the player while the player is at the origin where Host.Start spawns it.
            Host.Hit(StandInWorld.SpawnCreature("Draugr", Host.Player.transform.forward * 1.5f, 800f), Host.Player, 40f);
            for (int step = 0; step < 6; step++)
            {
                Frames.Run(0.25f);
                // Only active objects named IaidoKatana_ are listed, with Distinct printing each
                // name once however many copies are alive.
                var effects = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("IaidoKatana_") && t.gameObject.activeInHierarchy).Select(t => t.name).Distinct();
                Console.WriteLine("  at " + (0.25f * (step + 1)).ToString("0.00") + " s: " + string.Join(", ", effects));
            }
        }

        /// <summary>
        /// The katana's override controller is told apart from the game's by its type alone.
        /// </summary>
        private static string ControllerOf(Player player) =>
            player.GetAnimator().runtimeAnimatorController is AnimatorOverrideController ? "the katana's override controller" : "the game's controller";

        // presses attack (or the heavy) `count` times at a creature in front and prints each swing
        private static void Swing(int count, bool heavy)
        {
            Player player = Host.Player;
            // A 5000-health target leaves room for every swing's damage to show.
            Character target = StandInWorld.SpawnCreature("Troll", player.transform.position + player.transform.forward * 1.5f, 5000f);
            for (int i = 0; i < count; i++)
            {
                float health = target.GetHealth(), stamina = player.GetStamina(), start = Time.time;
                Host.Press(attack: !heavy, secondary: heavy);
                // Read right after the press frame: null means the press did not start an attack.
                Attack attack = player.m_currentAttack;
                Frames.Run(0.2f);
                // Prints the name of the first clip playing on animator layer 0, or an empty name
                // if there is none.
                Console.WriteLine((heavy ? "heavy" : "swing " + (i + 1)) + ": " + (attack == null ? "did not start" : "animation " + player.GetAnimator().GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip?.name));
                float hitAt = -1f;
                // Ticks until the attack ends, but at least 0.1 s and at most 1.6 s, noting the
                // first frame the target's health dropped as the hit time.
                while (Time.time - start < 1.6f && (player.InAttack() || Time.time - start < 0.1f))
                {
                    Frames.Tick();
                    if (hitAt < 0f && target.GetHealth() < health) hitAt = Time.time - start;
                }
                Console.WriteLine("  hit at " + (hitAt < 0f ? "none" : hitAt.ToString("0.00") + " s") + ", damage " + (health - target.GetHealth()).ToString("0.0") + ", stamina used " + (stamina - player.GetStamina()).ToString("0.0"));
            }
            // The target is removed and one frame run so the next action starts without it.
            UnityEngine.Object.Destroy(target.gameObject);
            Frames.Tick();
        }
    }
}
