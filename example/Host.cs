// The host's part, as BepInEx, Jotunn and the game do it around the plug-in: points BepInEx at a
// folder, builds the stand-in world, creates Plugin so Awake runs, raises Jotunn's
// prefabs-available event so the katanas are made, spawns a player holding a katana and ticks frames.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Iaido_Katana;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static Plugin Plugin;
        public static Player Player;

        public static Plugin Start(string bepinexRoot, string katana = "IaidoKatanaSteel")
        {
            // a start in the same process begins from a fresh game: the last start's patches and objects go
            new Harmony("Example").UnpatchAll(Plugin.ModGuid);
            Frames.Reset();
            Paths.SetRoot(bepinexRoot);
            StandInWorld.Create();
            // the clips the mod's animation bundle holds
            StandInWorld.AddBundleClips("Iaido Draw", "Iaido Overhead", "Iaido Diagonal", "Iaido Heavy", "Iaido Heavy Out");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Player = StandInWorld.SpawnPlayer(Vector3.zero);
            StandInWorld.Equip(Player, katana);
            Frames.Run(0.2f);
            return Plugin;
        }

        // sets SECTION.KEY to the value's text in the main config or, where it is not there, the second file
        public static void Set(string setting, string value)
        {
            var definition = new ConfigDefinition(setting.Substring(0, setting.IndexOf('.')), setting.Substring(setting.IndexOf('.') + 1));
            ConfigFile file = Plugin.Config.ContainsKey(definition) ? Plugin.Config : Traverse.Create<Plugin>().Field("_fixed").GetValue<ConfigFile>();
            file[definition.Section, definition.Key].SetSerializedValue(value);
        }

        // the parry scene: an attacker in front (an archer 12 m off when ranged) and a creature 2 m off, 40 degrees to each side
        public static Character[] ParryScene(bool ranged = false)
        {
            Vector3 at = Player.transform.position, ahead = Player.transform.forward;
            return new[]
            {
                StandInWorld.SpawnCreature(ranged ? "Skeleton archer" : "Draugr", at + ahead * (ranged ? 12f : 1.5f), 800f),
                StandInWorld.SpawnCreature("Greyling left", at + Quaternion.Euler(0f, -40f, 0f) * ahead * 2f, 800f),
                StandInWorld.SpawnCreature("Greyling right", at + Quaternion.Euler(0f, 40f, 0f) * ahead * 2f, 800f)
            };
        }

        // the chop scene: a tree in the counter's reach, one behind a wall and one of tier 10
        public static TreeBase[] ChopScene()
        {
            Vector3 at = Player.transform.position, ahead = Player.transform.forward;
            StandInWorld.AddWall(at + Quaternion.Euler(0f, -30f, 0f) * ahead * 1.7f, new Vector3(1.5f, 3f, 0.2f));
            return new[]
            {
                StandInWorld.SpawnTree(at + Quaternion.Euler(0f, 30f, 0f) * ahead * 2.2f, 0),
                StandInWorld.SpawnTree(at + Quaternion.Euler(0f, -30f, 0f) * ahead * 2.6f, 0),
                StandInWorld.SpawnTree(at + ahead * 3f, 10)
            };
        }

        // the thunderclap scene: creatures on the path at 3 and 7 m and one 4 m aside, a tree by the path and a wall at 10 m
        public static (Character[] Creatures, TreeBase Tree) ThunderclapScene()
        {
            Vector3 at = Player.transform.position, ahead = Player.transform.forward, right = Player.transform.right;
            StandInWorld.AddWall(at + ahead * 10f, new Vector3(4f, 3f, 0.5f));
            return (new[]
            {
                StandInWorld.SpawnCreature("Boar at 3 m", at + ahead * 3f, 2000f),
                StandInWorld.SpawnCreature("Wolf at 7 m", at + ahead * 7f, 2000f),
                StandInWorld.SpawnCreature("Deer 4 m aside", at + ahead * 5f + right * 4f, 2000f)
            }, StandInWorld.SpawnTree(at + ahead * 5f + right * 0.6f, 0));
        }

        // the attacker's hit on the target, as the game sends it
        public static void Hit(Character attacker, Character target, float damage, bool ranged = false)
        {
            var hit = new HitData { m_point = target.transform.position + Vector3.up, m_dir = (target.transform.position - attacker.transform.position).normalized, m_ranged = ranged, m_blockable = true, m_dodgeable = true };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        // one frame of the player's input (run: running forward), as the game's controller hands it on, then the frame
        public static void Press(bool attack = false, bool secondary = false, bool block = false, bool dodge = false, bool run = false)
        {
            Player.SetControls(run ? Vector3.forward : Vector3.zero, attack, attack, secondary, secondary, block, block, false, false, run, false, dodge);
            Frames.Tick();
        }
    }
}
