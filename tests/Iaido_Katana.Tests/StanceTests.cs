using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Iaido_Katana.Tests
{
    public class StanceTests
    {
        private static float ChestTurn()
        {
            Transform spine = Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "Spine2");
            return Mathf.DeltaAngle(0f, (Quaternion.Inverse(Host.Player.transform.rotation) * spine.rotation).eulerAngles.y);
        }

        [Fact]
        public void WithAKatanaInHandThePlayerRestsInTheStanceAndItsSettingsMoveThePose()
        {
            Host.Start(StartTests.NewRoot());
            Frames.Run(1.5f);
            Assert.Equal(Plugin.StanceTwist.Value, ChestTurn(), 2f);
            Transform hand = Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "RightHand");
            Vector3 grip = Host.Player.transform.InverseTransformPoint(hand.position);
            Assert.Equal(Plugin.StanceGripForward.Value, grip.z, 0.15f);
            Host.Set("Stance.Twist", "-40");
            Frames.Run(1.5f);
            Assert.Equal(-40f, ChestTurn(), 2f);
        }
    }
}
