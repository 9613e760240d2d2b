/*
 * Drives the local player's air moves through input taps and physics steps, then checks velocity,
 * diving state and the shared stamina meter. Each test builds the driving range through Range,
 * often via Standing, and can change Plugin.Tuning values before acting. Tap presses and releases
 * an action, optionally at a given input time, so timing windows are set by those timestamps
 * rather than by frame counts. Most tests read DashJump.Stamina before and after a move: an air
 * jump costs a whole segment and a down dash costs half of one.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SourceGolf.Tests
{
    public class AirMoveTests : GameTest
    {
        static GameControls.GameplayActions Pad => PlayerInput.Controls.Gameplay;
        /// <summary>
        /// Horizontal speed only; the vertical component is dropped.
        /// </summary>
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
        /// <summary>
        /// Degrees from +z toward +x, so a velocity of (1, 0, 0) gives 90.
        /// </summary>
        static float Heading(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Caps the wait at 1000 physics steps and then asserts, so a condition that never comes
        /// true fails the test instead of hanging it.
        /// </summary>
        static void StepUntil(Func<bool> done)
        {
            for (int i = 0; i < 1000 && !done(); i++) GameScene.Step();
            Assert.True(done());
        }

        PlayerInfo Standing()
        {
            var player = Range();
            // Three steps let the spawned player settle onto the floor before grounded is checked.
            GameScene.Steps(3);
            Assert.True(player.Movement.IsGrounded);
            return player;
        }

        /// <summary>Jumps from the ground and rises a few steps.</summary>
        static void JumpUp()
        {
            Tap(Pad.Jump);
            GameScene.Steps(5);
        }

        [Fact]
        public void SecondJumpInTheAirLiftsOnceAndCostsASegment()
        {
            var player = Standing();
            var body = player.Rigidbody;
            JumpUp();
            Assert.False(player.Movement.IsGrounded);
            float rising = body.linearVelocity.y;
            double stamina = DashJump.Stamina;

            Tap(Pad.Jump);
            // The air jump's upward speed is worked out from the current rising speed and the
            // game's base jump speed.
            Assert.Equal(Plugin.Tuning.DoubleJumpSpeed(rising, GameManager.PlayerMovementSettings.JumpUpwardsSpeed), body.linearVelocity.y, 4);
            Assert.Equal(stamina - 1, DashJump.Stamina, 6);

            var after = body.linearVelocity;
            // A second air jump in the same airtime changes nothing and costs nothing.
            Tap(Pad.Jump);
            Assert.Equal(after, body.linearVelocity);
            Assert.Equal(stamina - 1, DashJump.Stamina, 6);
        }

        [Fact]
        public void AirJumpNeedsAWholeSegment()
        {
            var player = Standing();
            // A recharge this slow keeps the meter from refilling during the test.
            Plugin.Tuning.RechargeSeconds = 1000f;
            for (int i = 0; i < 2; i++)
            {
                JumpUp();
                Tap(Pad.Jump);
                StepUntil(() => player.Movement.IsGrounded);
            }
            // Two air jumps have drained the meter to nearly zero, so the next one lacks a whole
            // segment.
            Assert.InRange(DashJump.Stamina, 0.0, 0.01);
            JumpUp();
            var before = player.Rigidbody.linearVelocity;
            Tap(Pad.Jump);
            Assert.Equal(before, player.Rigidbody.linearVelocity);
        }

        [Fact]
        public void JumpOutOfADiveReachesTheTunedExitSpeed()
        {
            var player = Standing();
            var movement = player.Movement;
            // The dive input is stamped 8.0 and the jump 8.1, so the jump lands 100 ms into the
            // dive and ends it early.
            Tap(Pad.Dive, 8.0);
            Assert.Equal(DivingState.ActiveAndControllable, movement.DivingState);
            GameScene.Steps(5);
            double stamina = DashJump.Stamina;
            Tap(Pad.Jump, 8.1);
            Assert.Equal(DivingState.NotActive, movement.DivingState);
            Assert.Equal(Plugin.Tuning.EarlyExit, Flat(player.Rigidbody.linearVelocity), 3);
            Assert.Equal(stamina - 1, DashJump.Stamina, 6);
        }

        [Fact]
        public void DiveExitWindowIncludesBothEnds()
        {
            var player = Standing();
            var movement = player.Movement;
            Plugin.Tuning.OpenMs = 250; Plugin.Tuning.CloseMs = 500;
            // With the window set to 250–500 ms: a jump 187.5 ms after the dive is too early, and
            // one at exactly 250 ms exits. In the second pass, 562.5 ms is too late and exactly
            // 500 ms exits, so both ends count as inside.
            foreach (var (start, outside, edge) in new[] { (8.0, 8.1875, 8.25), (20.0, 20.5625, 20.5) })
            {
                // Each pass must start grounded and out of the previous dive.
                StepUntil(() => movement.IsGrounded && movement.DivingState == DivingState.NotActive);
                Tap(Pad.Dive, start);
                GameScene.Steps(2);
                Tap(Pad.Jump, outside);
                Assert.Equal(DivingState.ActiveAndControllable, movement.DivingState);
                Tap(Pad.Jump, edge);
                Assert.Equal(DivingState.NotActive, movement.DivingState);
            }
        }

        [Fact]
        public void TwoCrouchTapsWithinAQuarterSecondDashDownOncePerAirtime()
        {
            var player = Standing();
            var body = player.Rigidbody;
            JumpUp();
            int sounds = FMODUnity.RuntimeManager.Played.Count, rings = VfxPersistentData.Borrowed;
            double stamina = DashJump.Stamina;
            float vy = body.linearVelocity.y;

            // These taps are 0.3 s apart, beyond the quarter second, so nothing happens. The tap
            // at 20.5 is 0.2 s after 20.3, and that pair triggers the dash.
            Tap(Crouch, 20.0); Tap(Crouch, 20.3);
            Assert.Equal(vy, body.linearVelocity.y);
            Tap(Crouch, 20.5);
            Assert.Equal(MovementTuning.DownDashSpeed(vy), body.linearVelocity.y, 4);
            Assert.Equal(stamina - 0.5, DashJump.Stamina, 6);
            // The dash plays the spring-boot flip sound and borrows one ring effect.
            Assert.Equal(GameManager.AudioSettings.SpringBootFlipEvent, FMODUnity.RuntimeManager.Played[sounds].Event);
            Assert.Equal(rings + 1, VfxPersistentData.Borrowed);

            GameScene.Step();
            vy = body.linearVelocity.y; stamina = DashJump.Stamina;
            // A pair 0.1 s apart in the same airtime is ignored: one down dash per airtime.
            Tap(Crouch, 21.0); Tap(Crouch, 21.1);
            Assert.Equal(vy, body.linearVelocity.y);
            Assert.Equal(stamina, DashJump.Stamina);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SlideTakeoffCostsASegmentAndIsRefusedWhenExhausted(bool drained)
        {
            // Spawning 3 m up at 10 m/s forward with crouch held makes the landing turn straight
            // into a slide.
            var player = Range(new Vector3(0f, 3f, 0f));
            var body = player.Rigidbody;
            Plugin.Tuning.RechargeSeconds = 1000f;
            body.linearVelocity = new Vector3(0f, 0f, 10f);
            GameScene.Step();
            // In the drained case, an air jump and a down dash are spent before landing, and
            // recharge is held off.
            if (drained) { Tap(Pad.Jump); Tap(Crouch, 20.0); Tap(Crouch, 20.1); }
            Crouch.Press();
            StepUntil(() => player.Movement.IsGrounded);
            GameScene.Step();
            Assert.Equal(Stance.Sliding, CrouchSlide.Mode(player.Movement));
            double stamina = DashJump.Stamina;

            Tap(Pad.Jump);
            // A refused takeoff leaves the player grounded and the meter untouched.
            Assert.Equal(drained, player.Movement.IsGrounded);
            Assert.Equal(drained ? stamina : stamina - 1, DashJump.Stamina, 6);
        }

        [Fact]
        public void RespawnAndCartEntryGiveBackTheAirJump()
        {
            var player = Range(new Vector3(0f, 30f, 0f));
            var movement = player.Movement;
            // Near-instant recharge keeps stamina from limiting these jumps, so only the air-jump
            // allowance is tested.
            Plugin.Tuning.RechargeSeconds = 0.01f;
            // Spawned in the air, so every jump here is the air jump.
            Tap(Pad.Jump);
            movement.Respawn(new Vector3(0f, 30f, 0f), Quaternion.identity);
            StepUntil(() => movement.NetworkrespawnState == RespawnState.Respawned);
            Tap(Pad.Jump);
            // An upward speed over 5 shows the air jump was available again after the respawn.
            Assert.True(player.Rigidbody.linearVelocity.y > 5f);

            var cart = GolfCartInfo.Spawn(player.transform.position, Quaternion.identity);
            cart.LocalPlayerSetSeat(0, false);
            // Leaving the cart by knockout gives the air jump back in the same way.
            cart.LocalPlayerExit(GolfCartExitType.Knockout);
            Tap(Pad.Jump);
            Assert.True(player.Rigidbody.linearVelocity.y > 5f);
            Assert.False(movement.IsGrounded);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CameraTurnSteersTheDiveAndTheBodyFollows(bool rocket)
        {
            var player = Range(new Vector3(0f, 10f, 0f));
            var body = player.Rigidbody;
            // Using the rocket launcher item starts the rocket dive, so the two cases compare the
            // two turn percentages.
            if (rocket) { player.Inventory.AddItem(ItemType.RocketLauncher); Tap(Pad.UseItem); }
            else Tap(Pad.Dive);
            Assert.Equal(rocket ? DiveType.Rocket : DiveType.Normal, player.Movement.DiveType);
            float heading = Heading(body.linearVelocity), yaw = GameScene.Orbit.Yaw;
            Pad.Look.SetValue(new Vector2(2f, 0f));
            Frames(10);
            Pad.Look.SetValue(Vector2.zero);
            GameScene.Step();
            Assert.Equal(DivingState.ActiveAndControllable, player.Movement.DivingState);
            float turned = Mathf.DeltaAngle(heading, Heading(body.linearVelocity));
            float percent = rocket ? Plugin.Tuning.RocketLookPercent : Plugin.Tuning.DashLookPercent;
            Assert.True(turned > 0.5f);
            // The velocity heading turns by the percent share of the camera's yaw change; for
            // example, at 50 percent a 20° camera turn turns the dive by 10°.
            Assert.Equal(percent / 100f * Mathf.DeltaAngle(yaw, GameScene.Orbit.Yaw), turned, 3);
            // The body's yaw is set to match the new direction of travel.
            Assert.Equal(Heading(body.linearVelocity), body.rotation.eulerAngles.y, 2);
        }

        [Fact]
        public void ElephantGunDiveTurnsTowardTheStickAtTheCappedRate()
        {
            var player = Range(new Vector3(0f, 10f, 0f));
            player.Inventory.AddItem(ItemType.ElephantGun);
            Tap(Pad.UseItem);
            Assert.Equal(DiveType.ElephantGun, player.Movement.DiveType);
            var body = player.Rigidbody;
            float heading = Heading(body.linearVelocity);
            Pad.Move.SetValue(new Vector2(1f, 0f));
            GameScene.Steps(3);
            // Stick input (1, 0) points 90° right of the camera, which is the target heading.
            float target = GameScene.Orbit.Yaw + 90f;
            // Over three steps the gap to the target shrinks by exactly RifleTurn degrees per
            // second times the elapsed time, so the turn runs at its capped rate throughout.
            Assert.Equal(3 * Plugin.Tuning.RifleTurn * Time.fixedDeltaTime,
                Mathf.Abs(Mathf.DeltaAngle(heading, target)) - Mathf.Abs(Mathf.DeltaAngle(Heading(body.linearVelocity), target)), 3);
        }

        [Fact]
        public void BankedTurnIsDroppedByFreeLookAndByANewDive()
        {
            var player = Standing();
            var movement = player.Movement;
            var body = player.Rigidbody;
            var freeLook = PlayerInput.Controls.asset.FindAction("Gameplay/" + FreeLook.Name);
            Tap(Pad.Dive);
            float heading = Heading(body.linearVelocity);
            CameraModuleController.Rotate(new Vector2(3f, 0f));
            // Turning the camera while free look is held, and after the turn that came before it,
            // leaves the dive heading where it started.
            freeLook.Press();
            CameraModuleController.Rotate(new Vector2(3f, 0f));
            freeLook.Release();
            GameScene.Step();
            Assert.Equal(heading, Heading(body.linearVelocity), 3);

            CameraModuleController.Rotate(new Vector2(3f, 0f));
            // A camera turn made before the knockout must not carry into the next dive.
            movement.KnockOut();
            StepUntil(() => !movement.IsKnockedOutOrRecovering && movement.IsGrounded);
            Tap(Pad.Dive);
            heading = Heading(body.linearVelocity);
            GameScene.Step();
            Assert.Equal(DivingState.ActiveAndControllable, movement.DivingState);
            Assert.Equal(heading, Heading(body.linearVelocity), 3);
        }
    }
}
