/*
 * Tests of the katana stance pose and of the arm solver behind it. Scene tests start the plug-in,
 * run frames and find bones by name: ChestTurn gives the chest's yaw relative to the body, and the
 * hand, hips and foot bones give positions. Reach runs StanceSolver.Solve on a hand-built pair of
 * straight arms, so reaching and clamping can be checked with plain numbers. The Yaw and Half
 * helpers are checked on their own.
 */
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
            // Spine2's rotation is taken relative to the player's root, and its y Euler angle is
            // wrapped by DeltaAngle into -180..180, so a twist of -40 reads -40 rather than 320.
            return Mathf.DeltaAngle(0f, (Quaternion.Inverse(Host.Player.transform.rotation) * spine.rotation).eulerAngles.y);
        }

        [Fact]
        public void WithAKatanaInHandThePlayerRestsInTheStanceAndItsSettingsMoveThePose()
        {
            Host.Start(StartTests.NewRoot());
            Frames.Run(1.5f);
            // After 1.5 s the chest matches StanceTwist within 2°.
            Assert.Equal(Plugin.StanceTwist.Value, ChestTurn(), 2f);
            Transform hand = Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "RightHand");
            Vector3 grip = Host.Player.transform.InverseTransformPoint(hand.position);
            // The right hand must sit StanceGripForward ahead in the player's local space, within
            // 0.15.
            Assert.Equal(Plugin.StanceGripForward.Value, grip.z, 0.15f);
            Host.Set("Stance.Twist", "-40");
            Frames.Run(1.5f);
            Assert.Equal(-40f, ChestTurn(), 2f);
            Host.Set("Stance.Enabled", "false");
            Frames.Tick();
            // Disabling the stance brings the twist back to 0 within a single tick, with no blend.
            Assert.Equal(0f, ChestTurn(), 0.01f);
        }

        [Fact]
        public void RunningHoldsTheStanceAndWithReadyWhileRunningOffItLetsGo()
        {
            Host.Start(StartTests.NewRoot());
            for (int i = 0; i < 90; i++) Host.Press(run: true);
            // The stance holds through 90 running presses by default.
            Assert.Equal(Plugin.StanceTwist.Value, ChestTurn(), 2f);
            Host.Set("Stance.ReadyWhileRunning", "false");
            for (int i = 0; i < 90; i++) Host.Press(run: true);
            // With ReadyWhileRunning off, the same run lets the chest untwist to about 0.
            Assert.Equal(0f, ChestTurn(), 0.5f);
        }
    
        [Fact]
        public void AfterTheDrawSlashPutAwayWaitsForTheSheathing()
        {
            Host.Start(StartTests.NewRoot());
            Frames.Run(1f);
            // The parry's counter is the draw slash. Right after it, a put-away is refused and the
            // katana stays in hand.
            ParryTests.Parry(0.1f);
            Assert.False(Host.Player.HideHandItems());
            Assert.NotNull(Host.Player.GetRightItem());
            // The katana leaves the hand only after the zanshin and noto times, plus one spare
            // second, have run.
            Frames.Run(Plugin.StanceZanshin.Value + Plugin.StanceNoto.Value + 1f);
            Assert.Null(Host.Player.GetRightItem());
        }
    
        private static Arm Reach(Vector3 grip)
        {
            // The right arm lies straight out from a shoulder at x 0.2, with an upper arm of 0.28
            // and a forearm of 0.25, for a reach of 0.53. The left arm mirrors it.
            var right = new Arm { Shoulder = new Vector3(0.2f, 1.4f, 0f), Elbow = new Vector3(0.48f, 1.4f, 0f), Wrist = new Vector3(0.73f, 1.4f, 0f), Upper = Quaternion.identity, Lower = Quaternion.identity, Hand = Quaternion.identity };
            var left = new Arm { Shoulder = new Vector3(-0.2f, 1.4f, 0f), Elbow = new Vector3(-0.48f, 1.4f, 0f), Wrist = new Vector3(-0.73f, 1.4f, 0f), Upper = Quaternion.identity, Lower = Quaternion.identity, Hand = Quaternion.identity };
            // The body and target frames sit at the origin with identity rotation, the settings
            // carry only Grip, and the ElbowMemory is fresh. Only the right arm is returned.
            StanceSolver.Solve(Vector3.zero, Quaternion.identity, new StanceSettings { Grip = grip }, ref right, ref left, Vector3.zero, Quaternion.identity, 1f, new StanceSolver.ElbowMemory());
            return right;
        }

        [Fact]
        public void TheHandReachesAGripInReachAndAGripTooFarIsClampedToTheArmsLength()
        {
            Arm near = Reach(new Vector3(0.3f, 1.2f, 0.3f));
            // This grip lies sqrt(0.01 + 0.04 + 0.09), about 0.374, from the shoulder, which is
            // inside the 0.53 reach. The wrist lands on it exactly and the upper arm keeps its
            // 0.28 length.
            Assert.True(Vector3.Distance(near.Wrist, new Vector3(0.3f, 1.2f, 0.3f)) < 0.001f);
            Assert.Equal(0.28f, Vector3.Distance(near.Shoulder, near.Elbow), 0.001f);
            Arm far = Reach(new Vector3(0.2f, 1.4f, 3f));
            // A grip 3 m ahead is out of reach, so the wrist stops at the full 0.53 straight
            // toward it, which puts it past z 0.5.
            Assert.Equal(0.53f, Vector3.Distance(far.Shoulder, far.Wrist), 0.01f);
            Assert.True(far.Wrist.z > 0.5f);
        }

        [Fact]
        public void YawIsTheTurnAboutUpAndHalfATurnTwiceIsTheTurn()
        {
            Assert.Equal(30f, StanceSolver.Yaw(Quaternion.identity, Quaternion.Euler(0f, 30f, 0f)), 0.01f);
            // A turn of 190° about up reads as -170, wrapped into -180..180.
            Assert.Equal(-170f, StanceSolver.Yaw(Quaternion.identity, Quaternion.Euler(0f, 190f, 0f)), 0.01f);
            Quaternion turn = Quaternion.Euler(20f, 70f, 10f), half = StanceSolver.Half(turn);
            // Half returns the rotation that, applied twice, gives back the full turn within
            // 0.01°.
            Assert.True(Quaternion.Angle(turn, half * half) < 0.01f);
        }
    
        [Fact]
        public void TheThunderclapsGatherCrouchesWithTheFeetOnTheGround()
        {
            Host.Start(StartTests.NewRoot(), "IaidoKatanaFlametal");
            Transform hips = Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "Hips");
            Transform foot = Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "LeftFoot");
            float standing = hips.position.y;
            Host.Press(secondary: true);
            Frames.Run(1.2f);
            // The gather of the flametal heavy lowers the hips by more than 0.1 after 1.2 s.
            Assert.True(hips.position.y < standing - 0.1f);
            // During the crouch the left foot stays within a few centimetres of height zero.
            Assert.InRange(foot.position.y, -0.05f, 0.2f);
        }
    
        [Fact]
        public void PutAwayTheKatanaStaysSheathedOnThePlayer()
        {
            Host.Start(StartTests.NewRoot());
            Frames.Run(1f);
            Host.Player.HideHandItems();
            Frames.Run(3f);
            // Three seconds after the put-away the hand is empty.
            Assert.Null(Host.Player.GetRightItem());
            GameObject sheathed = GameObject.Find("IaidoKatana_sheathed");
            // The IaidoKatana_sheathed object must be active and rendered. The Unity bool
            // conversion covers the case where it was never found.
            Assert.True(sheathed && sheathed.activeInHierarchy && sheathed.GetComponent<MeshRenderer>().enabled);
            Host.Set("Visual.SheathedWhenPutAway", "false");
            Frames.Run(0.5f);
            // Turning SheathedWhenPutAway off must hide the sheath within 0.5 s.
            Assert.False(sheathed && sheathed.activeInHierarchy && sheathed.GetComponent<MeshRenderer>().enabled);
        }
    }
}
