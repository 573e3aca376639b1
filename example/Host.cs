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

        // the attacker's hit on the target, as the game sends it
        public static void Hit(Character attacker, Character target, float damage, bool ranged = false)
        {
            var hit = new HitData { m_point = target.transform.position + Vector3.up, m_dir = (target.transform.position - attacker.transform.position).normalized, m_ranged = ranged, m_blockable = true, m_dodgeable = true };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        // one frame of the player's input, as the game's controller hands it on, then the frame
        public static void Press(bool attack = false, bool secondary = false, bool block = false, bool dodge = false)
        {
            Player.SetControls(Vector3.zero, attack, attack, secondary, secondary, block, block, false, false, false, false, dodge);
            Frames.Tick();
        }
    }
}
