/*
 * Tests of the katana's block and parry: the timing windows, the counter on the attacker and the
 * creatures around it, reflected arrows, stagger, durability wear, tree chopping, PvP, the parry
 * sounds and the ink impact frame. Scene tests start the plug-in with a fresh root, build a scene,
 * hold block for a set time and then land a hit through Parry, which StanceTests also calls and
 * which returns the scene's creatures with the attacker first. Settings change mid-test through
 * Host.Set, and the last three tests call the Katana helpers directly with no scene.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class ParryTests
    {
        // the parry scene (Host.ParryScene): blocks for `blockSeconds`, then the attacker hits the player
        internal static Character[] Parry(float blockSeconds, bool ranged = false)
        {
            Character[] creatures = Host.ParryScene(ranged);
            // The loop adds Time.deltaTime per press, so the number of block presses follows
            // blockSeconds. The tests below rely on 0.1 s landing inside the parry window and 0.3
            // s landing past it.
            for (float t = 0f; t < blockSeconds; t += Time.deltaTime) Host.Press(block: true);
            // The attacker at creatures[0] lands a 40-point hit, and ranged selects the arrow path
            // that the reflection test uses.
            Host.Hit(creatures[0], Host.Player, 40f, ranged);
            // Ninety more presses let the counter play out, with block still held for the first
            // ten and then released.
            for (int i = 0; i < 90; i++) Host.Press(block: i < 10);
            return creatures;
        }

        [Fact]
        public void APerfectParryCountersTheAttackerAndTheEnemiesAround()
        {
            Host.Start(StartTests.NewRoot());
            float health = Host.Player.GetHealth();
            var creatures = Parry(0.1f);
            // A 0.1 s block is a perfect parry. The player's health is unchanged, every creature
            // falls below its 800 starting health, and the attacker loses more than its neighbour
            // at creatures[1].
            Assert.Equal(health, Host.Player.GetHealth());
            Assert.All(creatures, c => Assert.True(c.GetHealth() < 800f));
            Assert.True(creatures[0].GetHealth() < creatures[1].GetHealth());
        }

        [Fact]
        public void ABlockAfterTheWindowIsAPlainBlockAndNoCounterFollows()
        {
            Host.Start(StartTests.NewRoot());
            var creatures = Parry(0.3f);
            // Here the hit is only blocked, so no creature loses any of its 800 health.
            Assert.All(creatures, c => Assert.Equal(800f, c.GetHealth()));
        }

        [Fact]
        public void PreciseModeTakesItsOwnNarrowerWindow()
        {
            Host.Start(StartTests.NewRoot());
            // With precise mode on, the 100 ms window set here leaves a 0.15 s block outside it
            // and no counter follows. With precise mode off, the same block still counters, so the
            // normal window is wider than 150 ms.
            Host.Set("Parry.PreciseMode", "true");
            Host.Set("Parry.WindowMs", "100");
            Assert.Equal(800f, Parry(0.15f)[0].GetHealth());
            Host.Set("Parry.PreciseMode", "false");
            Assert.True(Parry(0.15f)[0].GetHealth() < 800f);
        }

        [Fact]
        public void AParriedArrowIsSentBackToTheShooter()
        {
            Host.Start(StartTests.NewRoot());
            // The arrow comes back and damages the shooter at creatures[0].
            Assert.True(Parry(0.1f, ranged: true)[0].GetHealth() < 800f);
        }

        [Fact]
        public void AKatanaParryNeverStaggersUnlessNoStaggerIsOff()
        {
            Host.Start(StartTests.NewRoot());
            // A single Draugr 1.5 m ahead is the attacker, and the round with NoStagger on runs
            // first.
            Character draugr = StandInWorld.SpawnCreature("Draugr", Host.Player.transform.forward * 1.5f, 800f);
            foreach (bool noStagger in new[] { true, false })
            {
                Host.Set("Parry.NoStagger", noStagger.ToString());
                for (int i = 0; i < 6; i++) Host.Press(block: true);
                Host.Hit(draugr, Host.Player, 120f);
                // The same 120-point parried hit must stagger the player only when NoStagger is
                // off.
                Assert.Equal(!noStagger, Host.Player.IsStaggering());
                // 150 idle presses let the stagger and the counter finish before the next round
                // starts.
                for (int i = 0; i < 150; i++) Host.Press();
            }
        }

        [Fact]
        public void APlainBlockWearsTheKatanaAsLittleAsItsBlockPowerIsBelowItsBaseSwords()
        {
            Host.Start(StartTests.NewRoot());
            ItemDrop.ItemData katana = Host.Player.GetRightItem();
            float durability = katana.m_durability;
            Parry(0.3f);
            // Wear scales with the katana's block power over its base sword's. For example, a
            // block power of 30 against a base of 60 gives a scale of 0.5, so a drain of 1 costs
            // 0.5 durability.
            float scale = katana.m_shared.m_blockPower / Katana.BaseBlockPower[katana.m_shared.m_name];
            Assert.Equal(katana.m_shared.m_useDurabilityDrain * scale, durability - katana.m_durability, 0.001f);
        }

        [Fact]
        public void TheCounterChopsATreeInReachButNotOneBehindAWallOrOfAHigherTier()
        {
            Host.Start(StartTests.NewRoot());
            TreeBase[] trees = Host.ChopScene();
            // ChopScene yields the trees in this order: one in reach, one behind a wall, and one
            // of a higher tier.
            TreeBase inReach = trees[0], walled = trees[1], hard = trees[2];
            // Only the walled tree's health is read as full, so the check takes all three trees to
            // start equal.
            float full = walled.m_health;
            Parry(0.1f);
            // A felled tree is destroyed, and Unity's bool conversion makes a destroyed object
            // false, so either a missing tree or a lowered health passes.
            Assert.True(!inReach || inReach.m_health < full);
            Assert.Equal(full, walled.m_health);
            Assert.Equal(full, hard.m_health);
        }

        [Fact]
        public void AnotherPlayerIsCounteredOnlyWithPvP()
        {
            Host.Start(StartTests.NewRoot());
            Player other = StandInWorld.SpawnPlayer(Host.Player.transform.forward * 1.5f);
            Host.Player.SetLocalPlayer();
            foreach (bool pvp in new[] { false, true })
            {
                Host.Set("Counter.PvP", pvp.ToString());
                // Health is read again each round, so the round with PvP off (which should deal no
                // damage) does not shift the comparison for the PvP-on round.
                float health = other.GetHealth();
                for (int i = 0; i < 6; i++) Host.Press(block: true);
                Host.Hit(other, Host.Player, 40f);
                for (int i = 0; i < 90; i++) Host.Press();
                Assert.Equal(pvp, other.GetHealth() < health);
            }
        }

        [Fact]
        public void TheSteelHeavyChopsATreeAhead()
        {
            Host.Start(StartTests.NewRoot());
            // The tree is a tier-0 tree standing 1.8 m ahead. Swings also spawns its own Troll
            // target.
            TreeBase tree = StandInWorld.SpawnTree(Host.Player.transform.forward * 1.8f, 0);
            float full = tree.m_health;
            SwingTests.Swings(1, true);
            Assert.True(!tree || tree.m_health < full);
        }

        [Fact]
        public void AParryClanksAtItsVolumeAndPlaysTheImpactSoundsOrInTheirPlaceThePlayersOwnFiles()
        {
            string root = StartTests.NewRoot();
            Host.Start(root);
            Host.Set("Impact.ParryClankVolume", "0.5");
            // Only entries added to AudioSource.Played after this count belong to this parry.
            int from = AudioSource.Played.Count;
            Parry(0.1f);
            var played = AudioSource.Played.Skip(from).ToList();
            // The clank must play at the configured 0.5 volume within 0.01, together with the
            // overlay clip.
            Assert.Contains(played, p => p.Clip == "Metal_Blocked_01" && Math.Abs(p.Volume - 0.5f) < 0.01f);
            Assert.Contains(played, p => p.Clip == "Metal_Blocked_Overlay_01");

            string folder = Path.Combine(root, "config", "Iaido_Katana", "ParrySounds");
            Directory.CreateDirectory(folder);
            using (var wav = new BinaryWriter(File.Create(Path.Combine(folder, "mine.wav"))))
            {
                // These writes form a minimal mono 16-bit PCM WAV header followed by 200 zero
                // bytes, so the folder holds one readable clip that plays as "mine".
                wav.Write("RIFF".ToCharArray()); wav.Write(36 + 200); wav.Write("WAVEfmt ".ToCharArray());
                wav.Write(16); wav.Write((short)1); wav.Write((short)1); wav.Write(22050); wav.Write(44100); wav.Write((short)2); wav.Write((short)16);
                wav.Write("data".ToCharArray()); wav.Write(200); wav.Write(new byte[200]);
            }
            // The _clips cache is cleared through reflection so that the next parry reads the
            // folder again. Once the player's file is loaded, it replaces the overlay clip.
            var cache = Traverse.Create(typeof(OwnParrySounds)).Field("_clips");
            cache.SetValue(null);
            try
            {
                from = AudioSource.Played.Count;
                Parry(0.1f);
                played = AudioSource.Played.Skip(from).ToList();
                Assert.Contains(played, p => p.Clip == "mine");
                Assert.DoesNotContain(played, p => p.Clip == "Metal_Blocked_Overlay_01");
            }
            finally
            {
                // The cache is cleared once more so that later tests do not pick up "mine".
                cache.SetValue(null);
            }
        }

        [Fact]
        public void TheCountersImpactFrameShowsTheInkFrameShakesTheCameraAndThenGoes()
        {
            Host.Start(StartTests.NewRoot());
            Character draugr = StandInWorld.SpawnCreature("Draugr", Host.Player.transform.forward * 1.5f, 800f);
            for (int i = 0; i < 6; i++) Host.Press(block: true);
            Host.Hit(draugr, Host.Player, 40f);
            var ink = Traverse.Create(typeof(ImpactFrame)).Field("_ink");
            bool shown = false;
            for (int i = 0; i < 30; i++)
            {
                Host.Press();
                // The ink is visible only briefly, so every press ORs in whether the RawImage
                // exists and is enabled.
                shown |= ink.GetValue<UnityEngine.UI.RawImage>() is var image && image && image.enabled;
            }
            Assert.True(shown);
            Assert.True(Traverse.Create(GameCamera.instance).Field("m_shakeIntensity").GetValue<float>() > 0f);
            // Running past ImpactFrame.InkHides by a further second must switch the ink off again.
            Frames.Run(ImpactFrame.InkHides + 1f);
            Assert.False(ink.GetValue<UnityEngine.UI.RawImage>().enabled);
        }

        [Fact]
        public void TheWindowIsClampedBetween50And250Milliseconds()
        {
            // Milliseconds become seconds and are clamped, so 400 gives 0.25 and 20 gives 0.05.
            Assert.Equal(0.25f, Katana.Window(400));
            Assert.Equal(0.05f, Katana.Window(20));
            // With precise mode on, the window comes from the third argument (150 gives 0.15).
            // With it off, the window comes from the second (200 gives 0.2).
            Assert.Equal(0.15f, Katana.KatanaWindow(true, 200, 150));
            Assert.Equal(0.2f, Katana.KatanaWindow(false, 200, 150));
        }

        [Fact]
        public void TheCounterGrowsWithBlockSkillUpToItsBonusAndAReflectedHitTakesItsShare()
        {
            // A reflected hit gives 0.9, half of the direct 1.8, which matches the 0.5 share
            // passed last. Skill values of 1 and 3 give the same factor, so the growth stops by
            // skill 1.
            Assert.Equal(1.8f, Katana.CounterFactor(1.2f, 0.5f, false, 1f, 2f, 0.5f), 0.001f);
            Assert.Equal(0.9f, Katana.CounterFactor(1.2f, 0.5f, true, 1f, 2f, 0.5f), 0.001f);
            Assert.Equal(Katana.CounterFactor(1f, 1f, false, 1f, 2f, 0.5f), Katana.CounterFactor(1f, 3f, false, 1f, 2f, 0.5f));
        }

        [Fact]
        public void ACutReachesOnlyWhatIsInItsRangeAndArc()
        {
            // A point 2 m straight ahead lies within range 3 and the 90° arc.
            Assert.True(Katana.InSwing(new Vector3(0f, 0f, 2f), Vector3.forward, 0f, 3f, 90f));
            // A point at (2, 0, 0.1) is about 87° off forward, so it falls outside the arc
            // although it is only 2 m away.
            Assert.False(Katana.InSwing(new Vector3(2f, 0f, 0.1f), Vector3.forward, 0f, 3f, 90f));
            // A point 4 m straight ahead is beyond range 3.
            Assert.False(Katana.InSwing(new Vector3(0f, 0f, 4f), Vector3.forward, 0f, 3f, 90f));
        }
    }
}
