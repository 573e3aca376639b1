/*
 * Tests of the katana's swings and of the speed maths behind its attack timing. Swings spawns a
 * 5000-health Troll 1.5 m ahead and presses attack or the heavy the given number of times,
 * returning each swing's damage and stamina cost. ParryTests reuses it for the heavy's tree chop.
 * The last two tests call the Katana timing helpers directly, where -1 means no speed fits.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class SwingTests
    {
        // presses attack (or the heavy) at a creature in front; each swing's damage and stamina
        internal static List<(float Damage, float Stamina)> Swings(int count, bool heavy)
        {
            Character target = StandInWorld.SpawnCreature("Troll", Host.Player.transform.forward * 1.5f, 5000f);
            var done = new List<(float, float)>();
            for (int i = 0; i < count; i++)
            {
                float health = target.GetHealth(), stamina = Host.Player.GetStamina();
                Host.Press(attack: !heavy, secondary: heavy);
                // Stamina is read just after the press, and damage only after 1.4 s of frames. The
                // cost is therefore taken before the wait, and the hit has time to land.
                float used = stamina - Host.Player.GetStamina();
                Frames.Run(1.4f);
                done.Add((health - target.GetHealth(), used));
            }
            return done;
        }

        [Fact]
        public void SwingsChainThreeCutsThatHitWithTheKatanasDamage()
        {
            Host.Start(StartTests.NewRoot());
            var swings = Swings(3, false);
            Assert.All(swings, s => Assert.True(s.Damage > 0f));
            // The first cut deals the katana's 38 damage, and its cost matches SwingStamina within
            // 0.5.
            Assert.Equal(38f, swings[0].Damage, 0.01f);
            Assert.Equal(Plugin.SwingStamina.Value, swings[0].Stamina, 0.5f);
        }

        [Fact]
        public void SteelHeavyDealsTheHeavyMultipleAndPaysTheHeavyStamina()
        {
            Host.Start(StartTests.NewRoot());
            var heavy = Swings(1, true)[0];
            // The steel heavy deals HeavyDamageMultiplier times that 38.
            Assert.Equal(Plugin.HeavyDamageMultiplier.Value * 38f, heavy.Damage, 0.01f);
            Assert.Equal(Plugin.HeavyStamina.Value, heavy.Stamina, 0.5f);
        }

        [Fact]
        public void TheWindupAndStrikeSpeedsKeepTheHitAtItsTimeAndRefuseAStrikeTooSlow()
        {
            float windup = global::Iaido_Katana.Katana.WindupFor(0.4f, 2f);
            // With the hit at 0.4 of the clip and a strike speed of 2, the windup takes 0.4 /
            // windup while the strike takes 0.6 / 2 = 0.3. The windup is solved so that the two
            // sum to 1, which gives 0.4 / 0.7, about 0.571. StrikeSpeed inverts this back to 2.
            Assert.Equal(0.4f / windup + 0.6f / 2f, 1f, 0.001f);
            Assert.Equal(2f, global::Iaido_Katana.Katana.StrikeSpeed(0.4f, windup), 0.001f);
            // A strike speed of 0.62 leaves too little time for the windup, and a hit placed at 1
            // leaves no strike part, so both return -1.
            Assert.Equal(-1f, global::Iaido_Katana.Katana.WindupFor(0.4f, 0.62f));
            Assert.Equal(-1f, global::Iaido_Katana.Katana.WindupFor(1f, 2f));
        }

        [Fact]
        public void TheRaiseFitsTheWholePassIntoTheTotalOrGivesUp()
        {
            Assert.Equal(1f, global::Iaido_Katana.Katana.RaiseSpeedForTotal(1f, 0.4f, 2f, 0.1f, 0.2f, 1f), 0.001f);
            // The same pass that fits in a total of 1 cannot fit in 0.7, so RaiseSpeedForTotal
            // gives up with -1.
            Assert.Equal(-1f, global::Iaido_Katana.Katana.RaiseSpeedForTotal(1f, 0.4f, 2f, 0.1f, 0.2f, 0.7f));
            Assert.Equal(0.5f, global::Iaido_Katana.Katana.WarpSpeed(0.3f, 1f, 0.4f, 0.5f, 2f, 1f));
            Assert.Equal(3f, global::Iaido_Katana.Katana.WarpSpeed(0.5f, 1f, 0.4f, 0.5f, 2f, 1.5f));
        }
    }
}
