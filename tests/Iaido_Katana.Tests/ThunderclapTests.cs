/*
 * Tests of the flametal katana's thunderclap heavy: a gather, then a dash that hits what lies on
 * its path up to a wall. Thunderclap builds the scene from Host.ThunderclapScene and presses the
 * heavy once, recording the stamina that press took. It then runs 300 more presses, with a dodge
 * on the 31st when asked, and returns the creatures, the tree, the tree's starting health and the
 * cost.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class ThunderclapTests
    {
        // the thunderclap scene (Host.ThunderclapScene); presses the heavy
        private static (Character[] Creatures, TreeBase Tree, float TreeHealth, float Stamina) Thunderclap(bool dodge = false)
        {
            Player player = Host.Player;
            var (creatures, tree) = Host.ThunderclapScene();
            float stamina = player.GetStamina(), treeHealth = tree.m_health;
            Host.Press(secondary: true);
            float used = stamina - player.GetStamina();
            // The dodge comes 30 presses in, during the gather, so the dash has not yet started.
            for (int i = 0; i < 300; i++) Host.Press(dodge: dodge && i == 30);
            return (creatures, tree, treeHealth, used);
        }

        [Fact]
        public void TheFlametalHeavyGathersThenDashesThroughWhatIsOnItsPathUpToTheWall()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaFlametal");
            var (creatures, tree, treeHealth, stamina) = Thunderclap();
            Assert.Equal(Plugin.ThunderStamina.Value, stamina, 0.5f);
            float travelled = Host.Player.transform.position.z;
            // The dash carries the player 8 to 10 m along z.
            Assert.InRange(travelled, 8f, 10f);
            Assert.True(creatures[0].GetHealth() < 2000f && creatures[1].GetHealth() < 2000f);
            // The first two creatures lie on the path and are hit. The third, beyond the wall,
            // keeps all 2000 health.
            Assert.Equal(2000f, creatures[2].GetHealth());
            // The tree is either felled or damaged, since Unity treats a destroyed object as
            // false.
            Assert.True(!tree || tree.m_health < treeHealth);
        }

        [Fact]
        public void ADodgeInTheGatherCancelsItWithTheStaminaGone()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaFlametal");
            var (creatures, _, _, stamina) = Thunderclap(dodge: true);
            Assert.Equal(Plugin.ThunderStamina.Value, stamina, 0.5f);
            // The stamina is still spent, but the player barely moves and no creature is hit.
            Assert.True(Host.Player.transform.position.z < 1f);
            Assert.All(creatures, c => Assert.Equal(2000f, c.GetHealth()));
        }

        [Fact]
        public void OffTheHeavyIsAPlainHeavyAndWithoutTheStaminaNothingStarts()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaFlametal");
            Host.Set("Thunderclap.Enabled", "false");
            var (creatures, _, _, _) = Thunderclap();
            Assert.True(creatures[0].GetHealth() < 2000f);
            // The plain heavy hits only the nearest creature, and no dash follows.
            Assert.Equal(2000f, creatures[1].GetHealth());
            Assert.True(Host.Player.transform.position.z < 1f);

            Host.Set("Thunderclap.Enabled", "true");
            // UseStamina of the current amount minus 10 leaves exactly 10, so the heavy never
            // starts and the HUD flashes the stamina bar.
            Host.Player.UseStamina(Host.Player.GetStamina() - 10f);
            Host.Press(secondary: true);
            Frames.Run(1f);
            Assert.False(Host.Player.InAttack());
            Assert.True(Hud.instance.m_staminaFlashes > 0);
        }
    
        [Fact]
        public void TheGatherShowsTheChargeBallWithItsRisingSoundAndTheDashLeavesThePath()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaFlametal");
            int from = AudioSource.Played.Count;
            Host.Press(secondary: true);
            Frames.Run(1.5f);
            Assert.NotNull(GameObject.Find("IaidoKatana_chargeball"));
            // During the gather the charge ball exists and its charge-up clip has played.
            Assert.Contains(AudioSource.Played.Skip(from), p => p.Clip == "Enemy_Dverger_ChargeUp_Big_01");
            bool path = false;
            // Up to 120 ticks are run, stopping as soon as the dash's path object appears.
            for (int i = 0; i < 120 && !path; i++)
            {
                Frames.Tick();
                path = GameObject.Find("IaidoKatana_thunderpath") != null;
            }
            Assert.True(path);
            Frames.Run(10f);
            // Ten seconds later, both the charge ball and the path have been removed.
            Assert.Null(GameObject.Find("IaidoKatana_chargeball"));
            Assert.Null(GameObject.Find("IaidoKatana_thunderpath"));
        }
    }
}
