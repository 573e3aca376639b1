/*
 * Exercises the Thunderblood katana's heavy attack and parry against creatures placed ahead of and
 * behind the player, plus the move-data reader and its frame sampler. Most tests start the host
 * with that katana, spawn targets, press an input and run frames, then read health, stamina, tree
 * health or debug log lines.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class DaishoTests
    {
        /// <summary>
        /// Fuling 3 ahead, Seeker 6.5 ahead and Lox 4 behind, each with 3000 health; tests rely on
        /// this order, with index 2 the one behind.
        /// </summary>
        private static Character[] Creatures() => new[]
        {
            StandInWorld.SpawnCreature("Fuling", Host.Player.transform.forward * 3f, 3000f),
            StandInWorld.SpawnCreature("Seeker", Host.Player.transform.forward * 6.5f, 3000f),
            StandInWorld.SpawnCreature("Lox", Host.Player.transform.forward * -4f, 3000f)
        };

        [Fact]
        public void TheRanbuSendsWavesThatHitWhatIsInFrontChopTreesAndSoftenHitsTaken()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            var creatures = Creatures();
            // The tree sits 4 out, turned 20 degrees off the facing, so it is ahead but off the
            // centre line.
            TreeBase tree = StandInWorld.SpawnTree(Quaternion.Euler(0f, -20f, 0f) * Host.Player.transform.forward * 4f, 0);
            float treeHealth = tree.m_health, stamina = Host.Player.GetStamina();
            Host.Press(secondary: true);
            // Read straight after the press with no frames run, so the stamina cost is taken at
            // once (within 0.5).
            Assert.Equal(Plugin.ThunderbloodHeavyStamina.Value, stamina - Host.Player.GetStamina(), 0.5f);
            Frames.Run(1f);
            float health = Host.Player.GetHealth();
            Host.Hit(creatures[0], Host.Player, 20f);
            // A 20-point hit taken during the move must still do some damage, but less than all of
            // it.
            Assert.InRange(health - Host.Player.GetHealth(), 0.01f, 19.9f);
            Frames.Run(5f);
            Assert.True(creatures[0].GetHealth() < 3000f && creatures[1].GetHealth() < 3000f);
            Assert.Equal(3000f, creatures[2].GetHealth());
            // !tree uses Unity's destroyed-object check, so a felled tree also passes.
            Assert.True(!tree || tree.m_health < treeHealth);
        }

        [Fact]
        public void EachWaveGroupHitsACreatureOnceAndSparesTreesByAWorkbench()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            Host.Set("Debug.LogCounters", "true");
            var lines = new System.Collections.Generic.List<string>();
            System.Action<BepInEx.Logging.LogLevel, string, string> record = (level, source, text) => lines.Add(text);
            var creatures = Creatures();
            Vector3 at = Quaternion.Euler(0f, -20f, 0f) * Host.Player.transform.forward * 4f;
            TreeBase tree = StandInWorld.SpawnTree(at, 0);
            StandInWorld.SpawnWorkbench(at + Vector3.right * 2f);
            float treeHealth = tree.m_health;
            BepInEx.Logging.Logger.LogWritten += record;
            try
            {
                Host.Press(secondary: true);
                Frames.Run(6f);
            }
            finally
            {
                BepInEx.Logging.Logger.LogWritten -= record;
            }
            // One matching log line per cut means each wave group strikes the Fuling once. The
            // workbench 2 to the tree's right leaves the tree's health unchanged.
            Assert.Equal(DaishoData.Ranbu.Cuts.Length, lines.Count(l => l.StartsWith("ranbu crescent on Fuling")));
            Assert.Equal(treeHealth, tree.m_health);
        }

        [Fact]
        public void ADodgeCancelsTheRanbu()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            var creatures = Creatures();
            Host.Press(secondary: true);
            Host.Press(dodge: true);
            Frames.Run(6f);
            // A plain heavy leaves the Seeker at 6.5 untouched (see the test with Daisho off), so
            // its full health here shows the dodge stopped the waves.
            Assert.Equal(3000f, creatures[1].GetHealth());
        }

        [Fact]
        public void TheThunderbloodParryCutsWithBothBladesAndSendsWavesPastTheCounterReach()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            Character far = StandInWorld.SpawnCreature("Seeker", Host.Player.transform.forward * 6.5f, 3000f);
            ParryTests.Parry(0.1f);
            Frames.Run(3f);
            Assert.True(far.GetHealth() < 3000f);
        }

        [Fact]
        public void OffTheThunderbloodHeavyIsAPlainHeavy()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaThunderblood");
            Host.Set("Daisho.Enabled", "false");
            var creatures = Creatures();
            Host.Press(secondary: true);
            Frames.Run(5f);
            Assert.True(creatures[0].GetHealth() < 3000f);
            Assert.Equal(3000f, creatures[1].GetHealth());
        }

        [Fact]
        public void UnreadableMoveDataIsRefused()
        {
            // Eight bytes that Read cannot parse must throw InvalidDataException rather than give
            // back a move.
            Assert.Throws<InvalidDataException>(() => DaishoData.Read(new MemoryStream(new byte[] { (byte)'X', (byte)'Y', (byte)'Z', (byte)'1', 0, 0, 0, 0 })));
        }

        [Fact]
        public void SamplingBlendsBetweenFramesButASnapFrameJumps()
        {
            // Three frames: hips x is 0, 1 and 2 (three values per frame), and only frame 2 is
            // marked Snap.
            var rig = new DaishoMove.Rig
            {
                Snap = new[] { false, false, true },
                Bones = Enumerable.Range(0, 3 * DaishoData.BoneCount * 4).Select(i => i % 4 == 3 ? 1f : 0f).ToArray(),
                Hips = new[] { 0f, 0f, 0f, 1f, 0f, 0f, 2f, 0f, 0f },
                Waki = Enumerable.Range(0, 21).Select(i => i % 7 == 6 ? 1f : 0f).ToArray(),
                Saya = Enumerable.Range(0, 21).Select(i => i % 7 == 6 ? 1f : 0f).ToArray(),
                Hold = new float[3]
            };
            var move = new DaishoMove { Frames = 3, Length = 3f / DaishoData.Rate };
            move.Rigs[0] = rig;
            var bones = new Quaternion[DaishoData.BoneCount];
            float HipsAt(float frame)
            {
                // Frame numbers become time by dividing by Rate, matching Length, which is set to
                // 3 frames over Rate.
                DaishoData.Sample(move, 0, frame / DaishoData.Rate, bones, out Vector3 hips, out _, out _, out _);
                return hips.x;
            }
            // Frame 0.5 blends 0 and 1 to 0.5. Frame 1.5 stays at frame 1's value of 1, because
            // the next frame snaps instead of blending to 1.5. Frame 9, past the end, holds the
            // last frame's 2.
            Assert.Equal(0.5f, HipsAt(0.5f), 0.001f);
            Assert.Equal(1f, HipsAt(1.5f), 0.001f);
            Assert.Equal(2f, HipsAt(9f), 0.001f);
        }
    }
}
