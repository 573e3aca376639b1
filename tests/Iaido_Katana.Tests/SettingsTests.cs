/*
 * Tests of the settings: moving an older main config file forward, reading the second .fixed file,
 * live updates to all three katana prefabs, how the heavy attack gets its shape and animation, and
 * the version helpers. Each scene test starts the plug-in with its own root. Katana reads shared
 * item data straight from the ObjectDB prefab, so the assertions see the values the plug-in has
 * just written.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class SettingsTests
    {
        private static ItemDrop.ItemData.SharedData Katana(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void AnOlderMainFileMovesOldDefaultsDropsUnknownEntriesAndTheSecondFileIsRead()
        {
            string root = StartTests.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            string main = Path.Combine(root, "config", Plugin.ModGuid + ".cfg");
            // The main file claims v0.2.1 and holds HeavyStamina 50, SwingStamina 18 and a
            // FullBodyCuts entry. The .fixed file beside it sets only HeavyAnimationFrom.
            File.WriteAllText(main, "## Settings file was created by plugin Iaido_Katana v0.2.1\n\n[Counter]\nHeavyStamina = 50\nSwingStamina = 18\n\n[Swing]\nFullBodyCuts = true\n");
            File.WriteAllText(Path.Combine(root, "config", Plugin.ModGuid + ".fixed"), "[Swing]\nHeavyAnimationFrom = SledgeIron\n");
            Host.Start(root);
            // The old 50 becomes 40 while the chosen 18 stays. The unknown FullBodyCuts key is
            // gone from the saved file, and the steel heavy borrows the SledgeIron motion named
            // only in the .fixed file.
            Assert.Equal(40f, Plugin.HeavyStamina.Value);
            Assert.Equal(18f, Plugin.SwingStamina.Value);
            Assert.DoesNotContain("FullBodyCuts", File.ReadAllText(main));
            // Inside this class, the helper method named Katana hides the type of the same name,
            // so the type is reached through global::.
            Assert.Equal(Katana("SledgeIron").m_attack.m_attackAnimation, Katana(global::Iaido_Katana.Katana.SteelPrefab).m_secondaryAttack.m_attackAnimation);
        }

        [Fact]
        public void ChangedSettingsReshapeEveryKatanaAtOnce()
        {
            Host.Start(StartTests.NewRoot());
            Host.Set("Counter.HeavyDamageMultiplier", "4");
            Host.Set("Counter.FlametalHeavyStamina", "33");
            foreach (var prefab in new[] { "IaidoKatanaSteel", "IaidoKatanaFlametal", "IaidoKatanaThunderblood" })
                Assert.Equal(4f, Katana(prefab).m_secondaryAttack.m_damageMultiplier);
            // The flametal heavy takes its own stamina setting, while the steel heavy keeps the
            // general HeavyStamina.
            Assert.Equal(33f, Katana("IaidoKatanaFlametal").m_secondaryAttack.m_attackStamina);
            Assert.Equal(Plugin.HeavyStamina.Value, Katana("IaidoKatanaSteel").m_secondaryAttack.m_attackStamina);
        }

        [Fact]
        public void TheHeavyCutsItsOwnShapeWithFullBodyMovesAndBorrowsTheSledgesMotionWithout()
        {
            Host.Start(StartTests.NewRoot());
            Attack heavy = Katana("IaidoKatanaSteel").m_secondaryAttack;
            // With custom animations on, the heavy is a vertical cut with a 120° arc.
            Assert.Equal(Attack.AttackType.Vertical, heavy.m_attackType);
            Assert.Equal(120f, heavy.m_attackAngle);
            Host.Set("Swing.CustomAnimations", "false");
            // With custom animations off, the angle comes from HeavyAngle and the motion is
            // SledgeStagbreaker's primary attack, the source used while HeavyAnimationFrom keeps
            // its default.
            Assert.Equal(Plugin.HeavyAngle.Value, heavy.m_attackAngle);
            Assert.Equal(Katana("SledgeStagbreaker").m_attack.m_attackAnimation, heavy.m_attackAnimation);
        }

        [Fact]
        public void ABorrowedHeavyFallsBackToTheIronSledge()
        {
            Host.Start(StartTests.NewRoot());
            // A name that matches no item prefab falls back to SledgeIron's primary attack
            // animation.
            Host.Set("Swing.HeavyAnimationFrom", "NoSuchWeapon");
            Assert.Equal(Katana("SledgeIron").m_attack.m_attackAnimation, Katana("IaidoKatanaSteel").m_secondaryAttack.m_attackAnimation);
        }

        [Theory]
        [InlineData("## Settings file was created by plugin Iaido_Katana v0.4.1", "0.4.1")]
        [InlineData("## Settings file was created by plugin Iaido_Katana v1", "0.0")]
        [InlineData(null, "0.0")]
        public void ConfigVersionOfReadsTheVersionAtTheLinesEnd(string line, string version)
        {
            // The trailing version is parsed, so v0.4.1 gives 0.4.1. A lone v1 gives 0.0, the same
            // as a null line.
            Assert.Equal(new Version(version), Plugin.ConfigVersionOf(line));
        }

        [Fact]
        public void OnlyAFileOlderThanTheReleaseMoves()
        {
            // Only a version strictly below the release moves. An equal version stays, and a null
            // version never moves.
            Assert.True(Plugin.ConfigMoves(new Version(0, 2, 0), "0.2.1"));
            Assert.False(Plugin.ConfigMoves(new Version(0, 2, 1), "0.2.1"));
            Assert.False(Plugin.ConfigMoves(null, "0.2.1"));
        }
    }
}
