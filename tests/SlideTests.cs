using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SourceGolf.Tests
{
    public class SlideTests : GameTest
    {
        static InputAction Move => PlayerInput.Controls.Gameplay.Move;
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
        static float Speed => Flat(GameScene.LocalPlayer.Movement.Velocity);
        static Stance Mode => CrouchSlide.Mode(GameScene.LocalPlayer.Movement);

        // Ground height of the hill along +z (2 m quads): 8 degrees down to the seam at z = 12, where it
        // steepens to 12 degrees down to z = 36, then flat at y = 0.2 to the far edge at z = 64.
        static float HillHeight(float z) => 0.2f + (36f - Mathf.Clamp(z, 12f, 36f)) * Mathf.Tan(12f * Mathf.Deg2Rad)
            + (12f - Mathf.Min(z, 12f)) * Mathf.Tan(8f * Mathf.Deg2Rad);

        static TerrainCollider AddHill()
        {
            var data = new TerrainData { heightmapResolution = 33, size = new Vector3(64f, 10f, 64f) };
            var heights = new float[33, 33];
            for (int z = 0; z < 33; z++)
                for (int x = 0; x < 33; x++) heights[z, x] = (HillHeight(2f * z) - 0.2f) / 10f;
            data.SetHeights(0, 0, heights);
            return GameScene.AddTerrain(new Vector3(-32f, 0.2f, 0f), data);
        }

        // Runs frames of one fixed step each until the condition holds.
        static void Until(Func<bool> done, int limit = 600)
        {
            for (int n = 0; !done(); n++)
            {
                Assert.True(n < limit, "condition not reached");
                GameScene.Frame(0.02f);
            }
        }

        static AnimationClip Override(Animator animator, string clip) => ((AnimatorOverrideController)animator.runtimeAnimatorController)[clip];

        PlayerInfo SlideDownTheHill()
        {
            var player = Range(new Vector3(0f, HillHeight(2f) + 0.01f, 2f));
            Move.SetValue(new Vector2(0f, 1f));
            Until(() => Speed > 5.5f);
            Crouch.Press();
            GameScene.Frame(0.02f);
            Assert.Equal(Stance.Sliding, Mode);
            return player;
        }

        [Fact]
        public void CrouchRunDownTheHillSlidesOverTheSeamSlowsOnTheFlatAndStaysLowUnderTheBox()
        {
            var terrain = AddHill();
            GameScene.AddBox(new Vector3(0f, 1.9f, 56f), new Vector3(10f, 1f, 8f), name: "Ceiling");
            var player = SlideDownTheHill();
            // Friction of the player's walkable contacts with the grass, as the game's contact handlers leave it.
            var friction = new List<float>();
            Physics.ContactModifyEvent += (_, pairs) =>
            {
                foreach (var pair in pairs)
                    if (pair.colliderInstanceID == player.Movement.UprightCollider.GetInstanceID() && pair.otherColliderInstanceID == terrain.GetInstanceID())
                        for (int i = 0; i < pair.contactCount; i++)
                            if (pair.GetNormal(i).y > 0.9f) friction.Add(pair.GetDynamicFriction(i));
            };
            var move = player.Movement;
            var body = player.Rigidbody;
            var animator = player.GetComponentInChildren<Animator>();
            Assert.Equal("Player_Dive_Prone_Cycle", Override(animator, "Player_Idle").name);
            float start = Speed;
            Until(() => body.position.z > 11f);
            float beforeSeam = move.Velocity.magnitude;
            Until(() => body.position.z > 14f);
            Assert.True(move.Velocity.magnitude >= beforeSeam, $"{move.Velocity.magnitude} after {beforeSeam} at the seam");
            Until(() => body.position.z > 35f);
            Assert.True(Speed > start + 0.5f, $"{Speed} at the bottom from {start}");
            // The grass keeps its friction for walkers, but not under a slide.
            Assert.NotEmpty(friction);
            Assert.All(friction, f => Assert.Equal(0f, f));
            // Steered toward the input, then back along the hill.
            Move.SetValue(new Vector2(1f, 1f));
            Until(() => body.position.z > 37f);
            Assert.True(move.Velocity.x > 0.5f * Speed, move.Velocity.ToString());
            Move.SetValue(new Vector2(0f, 1f));
            float last = Speed;
            Until(() =>
            {
                if (Mode != Stance.Sliding) return true;
                Assert.True(Speed <= last, $"{Speed} after {last}");
                last = Speed;
                return false;
            });
            Assert.Equal(Stance.Crouched, Mode);
            Assert.True(body.position.z < 52f && last < Plugin.Tuning.SlideExit + 0.1f, $"{last} at {body.position.z}");

            // Crouch-walking: half height with the feet kept, the eye lowered, the crouch controller.
            friction.Clear();
            Until(() => body.position.z > 56f);
            Assert.All(friction, f => Assert.Equal(0.6f, f));
            Assert.Equal(1f, move.UprightCollider.height);
            Assert.Equal(body.position.y, move.UprightCollider.bounds.min.y, 3);
            Assert.Equal(1.05f, move.HittableCollider.height, 3);
            Assert.Equal(body.position.y - 0.05f, move.HittableCollider.bounds.min.y, 3);
            Assert.Equal(body.position.y + 0.5f, GameScene.Orbit.GetCurrentTargetTrackedPoint().y, 3);
            Assert.Equal("Player_Smoke_Bomb_Sneak_Walk", Override(animator, "Player_Walk_Forward").name);
            Crouch.Release();
            Until(() => body.position.z > 59.5f);
            Assert.Equal(Stance.Crouched, Mode);
            Until(() => Mode == Stance.Standing, 100);
            Assert.True(body.position.z > 60.3f, body.position.z.ToString());
            Assert.Equal(2f, move.UprightCollider.height);
            Assert.Equal("Player", animator.runtimeAnimatorController.name);
        }

        [Fact]
        public void LandingFromALedgeStillCrouchedEasesTheSlideBackIn()
        {
            GameScene.AddBox(new Vector3(0f, 0.75f, -10f), new Vector3(6f, 1.5f, 20f), name: "Ledge");
            var player = Range(new Vector3(0f, 1.5f, -12f));
            GameScene.Frame(0.02f);
            player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 12f);
            Move.SetValue(new Vector2(0f, 1f));
            Crouch.Press();
            Until(() => player.Rigidbody.position.z > -6f);
            Assert.Equal(Stance.Sliding, Mode);
            float before = Speed;
            Until(() => player.Rigidbody.position.z > -4f);
            float braking = before - Speed;
            Until(() => !player.Movement.IsGrounded);
            Until(() => player.Movement.IsGrounded);
            Until(() => Mode == Stance.Sliding, 2);
            float landed = Speed;
            Assert.True(landed > Plugin.Tuning.SlideEntry, landed.ToString());
            Until(() => player.Rigidbody.position.z > 7f);
            Assert.True(landed - Speed < braking / 10f, $"{landed} -> {Speed} after landing, {braking} before");
            Until(() => player.Rigidbody.position.z > 14f);
            before = Speed;
            Until(() => player.Rigidbody.position.z > 16f);
            Assert.True(before - Speed > braking * 0.9f, $"{before} -> {Speed} once recovered");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CrouchingInTheAirRaisesTheFeetAndStandingLowersThemOnlyWhereTheBodyFits(bool nearFloor)
        {
            var player = Range(new Vector3(0f, 6f, 0f));
            var upright = player.Movement.UprightCollider;
            GameScene.Frame(0.02f);
            float head = upright.bounds.max.y;
            float Fall() => player.Movement.Velocity.y * Time.fixedDeltaTime;
            Crouch.Press();
            GameScene.Frame(0.02f);
            Assert.Equal(Stance.Crouched, Mode);
            Assert.Equal(head + Fall(), upright.bounds.max.y, 3);
            Assert.Equal(head - 1f + Fall(), upright.bounds.min.y, 3);
            if (nearFloor) Until(() => upright.bounds.min.y < 0.8f);
            float feet = upright.bounds.min.y;
            Crouch.Release();
            GameScene.Frame(0.02f);
            Assert.False(player.Movement.IsGrounded);
            Assert.Equal(nearFloor ? Stance.Crouched : Stance.Standing, Mode);
            Assert.Equal((nearFloor ? feet : feet - 1f) + Fall(), upright.bounds.min.y, 3);
            Until(() => Mode == Stance.Standing, 60);
            Assert.Equal(2f, upright.height);
        }

        [Fact]
        public void DisablingMovementStandsEveryStanceUp()
        {
            var player = Range();
            var movement = player.Movement;
            GameScene.Frame(0.02f);
            Crouch.Press();
            GameScene.Frame(0.02f);
            Assert.Equal(Stance.Crouched, Mode);
            Assert.Equal(1.05f, movement.HittableCollider.height, 3);
            Plugin.Config.Bind("Practice", "SoloRangeAirStrafe", true).Value = false;
            GameScene.Frame(0.02f);
            Assert.False(Plugin.MovementEnabled);
            Assert.Equal(Stance.Standing, Mode);
            Assert.Equal(2f, movement.UprightCollider.height);
            Assert.Equal(new Vector3(0f, 1f, 0f), movement.UprightCollider.center);
            Assert.Equal(2.1f, movement.HittableCollider.height, 3);
            Assert.Equal("Player", player.GetComponentInChildren<Animator>().runtimeAnimatorController.name);
        }

        [Fact]
        public void ProneQueriesAnswerFitFloorSweepLiftAndTurn()
        {
            var player = GameScene.CreateDrivingRange();
            var p = player.Movement;
            Physics.Raycast(new Vector3(5f, 1f, 0f), Vector3.down, out var down);
            var floor = down.collider;
            var ceiling = GameScene.AddBox(new Vector3(0f, 1.1f, 10f), new Vector3(4f, 1f, 4f), name: "Ceiling");
            GameScene.AddBox(new Vector3(0.9f, 1f, -10f), new Vector3(0.2f, 2f, 4f), name: "Wall");
            var source = p.UprightCollider;
            var ahead = Quaternion.identity;
            BodyCapsule Prone() => BodyCapsule.Prone(p, ahead);

            // On the open floor: it fits, touches the floor (not once raised 1 cm) and may lift off a face with
            // the given normal only. Under a 0.6 m ceiling: no fit unless the ceiling is excepted, and no lift.
            Assert.True(ProneCollision.Fits(p, source, Prone()));
            Assert.True(ProneCollision.OverlapsFloor(p, Prone(), floor));
            Assert.False(ProneCollision.OverlapsFloor(p, Prone().Raised(0.01f), floor));
            Assert.True(ProneCollision.ClearLift(p, Prone(), 0.1f, floor, Vector3.up));
            Assert.False(ProneCollision.ClearLift(p, Prone(), 0.1f, floor, new Vector3(0f, 0.8f, 0.6f)));
            player.Rigidbody.position = new Vector3(0f, 0f, 10f);
            Assert.False(ProneCollision.Fits(p, source, Prone()));
            Assert.True(ProneCollision.Fits(p, source, Prone(), ceiling));
            Assert.False(ProneCollision.ClearLift(p, Prone(), 0.1f, floor, Vector3.up));

            // Floor: support within reach only, and a sweep that reaches the floor only when it is long enough.
            player.Rigidbody.position = new Vector3(0f, 0.15f, 0f);
            Assert.True(ProneCollision.Support(p, ahead, 0.2f, out var hit));
            Assert.Same(floor, hit.collider);
            Assert.Equal(0f, hit.point.y, 3);
            Assert.False(ProneCollision.Support(p, ahead, 0.1f, out _));
            Assert.True(ProneCollision.SweepToFloor(p, Prone(), Vector3.down * 0.2f, floor, out hit));
            Assert.Equal(0.15f, hit.distance, 2);
            Assert.False(ProneCollision.SweepToFloor(p, Prone(), Vector3.down * 0.1f, floor, out _));

            // Turn: lying along +z beside a wall at x = 0.8, the body may turn away from it but not into it.
            player.Rigidbody.position = new Vector3(0f, 0f, -10f);
            Assert.True(ProneCollision.CanTurn(p, source, ahead, Quaternion.Euler(0f, -90f, 0f)));
            Assert.False(ProneCollision.CanTurn(p, source, ahead, Quaternion.Euler(0f, 90f, 0f)));
        }

        [Theory]
        [InlineData(true, false, 0.05, true)]   // a launch counts however short
        [InlineData(false, true, 0.2, true)]    // a proven ledge clearance counts after 0.12 s
        [InlineData(false, true, 0.1, false)]   // but not sooner
        [InlineData(false, false, 1.0, false)]  // leaving the ground without proof does not count
        public void SlideLandingCountsLaunchesAndClearedLedges(bool launch, bool cleared, double air, bool counts)
        {
            var landing = new SlideLanding();
            landing.Grounded(0, 10f);
            landing.Airborne(1, launch);
            Assert.Equal(!launch, landing.NeedsClearance);
            if (cleared) landing.MarkClearance();
            landing.Grounded(1 + air, 6f);
            Assert.Equal(counts ? 0f : 1f, landing.Recovery(1 + air + 0.08), 4);
            // From landing speed 6 the delay is 0.08 s, then the factor eases up over 0.9 s.
            if (counts) Assert.Equal(0.5f, landing.Recovery(1 + air + 0.08 + 0.45), 4);
        }

        [Fact]
        public void SlideRecoveryTakesTheLowerOfLandingAndDownhillTime()
        {
            var landing = new SlideLanding();
            const float dt = 0.02f;
            // No landing: flat sliding keeps full recovery; descending time lowers it.
            Assert.Equal(1f, landing.SlideRecovery(0, 0f, dt));
            float value = 1f;
            for (int i = 0; i < 23; i++) value = landing.SlideRecovery(i * dt, 0.1f, dt);
            Assert.Equal(0.5f, value, 4); // 0.45 s of the 0.9 s downhill window
            landing.EndSlide();
            Assert.Equal(1f, landing.SlideRecovery(1, 0f, dt));
            // After a launch landing at high speed, the landing ramp is the lower one.
            landing.Airborne(2, launch: true);
            landing.Grounded(2.5, 37f);
            Assert.Equal(0f, landing.SlideRecovery(2.5 + 1.6, 0f, dt), 4);
            Assert.Equal(1f, landing.SlideRecovery(2.5 + 1.7 + 0.9, 0f, dt), 4);
        }

        [Fact]
        public void TerrainLipDropsAnUnreachedSeamContactAndResolvesAReachedOne()
        {
            AddHill();
            var p = SlideDownTheHill().Movement;
            // The seam where the hill steepens lies along x at z = 12; the contact is the one from the capsule's
            // front end to the seam point beside it.
            (SlideTerrainLip lip, Vector3 point, Vector3 normal, float gap) Capture(float footZ, float gap = 0f)
            {
                // The front end's foot lies about 5 cm behind its centre on the 8 degree face.
                Until(() => BodyCapsule.Prone(p, CrouchSlide.SlideRotation(p)).A.z - 0.05f >= footZ);
                var capsule = BodyCapsule.Prone(p, CrouchSlide.SlideRotation(p));
                var travel = p.Velocity * Time.fixedDeltaTime;
                var bounds = new Bounds(capsule.A, Vector3.zero);
                bounds.Encapsulate(capsule.B); bounds.Encapsulate(capsule.A + travel); bounds.Encapsulate(capsule.B + travel);
                bounds.Expand(2f * (capsule.Radius + 0.02f));
                // The seam point beside the front end that leaves the wanted gap (or 5 cm aside).
                var across = capsule.A - new Vector3(capsule.A.x, HillHeight(12f), 12f);
                float aside = gap > 0f ? Mathf.Sqrt((capsule.Radius + gap) * (capsule.Radius + gap) - across.sqrMagnitude) : 0.05f;
                var seam = new Vector3(capsule.A.x + aside, HillHeight(12f), 12f);
                var n = (capsule.A - seam).normalized;
                gap = (capsule.A - seam).magnitude - capsule.Radius;
                return (SlideTerrainLip.Capture(p, capsule, travel, bounds), seam + n * gap, n, gap);
            }

            // Half a metre short of the seam the step cannot reach it: its contact is dropped, but kept without
            // support or once touching, and never rewritten.
            var far = Capture(11.4f);
            Assert.True(far.gap > 0.1f, far.gap.ToString());
            Assert.True(far.lip.ShouldIgnore(far.point, far.normal, far.gap, true, false));
            Assert.False(far.lip.ShouldIgnore(far.point, far.normal, far.gap, false, false));
            Assert.False(far.lip.ShouldIgnore(far.point - far.normal * (far.gap - 0.01f), far.normal, 0.01f, true, false));
            Assert.False(far.lip.TryResolveFace(far.point, far.normal, far.gap, out _, out _, out _));

            // Less than 0.2 m short the step reaches the seam: the contact is kept, rewritten to the face it lies on.
            var near = Capture(11.81f, 0.05f);
            Assert.Equal(0.05f, near.gap, 4);
            Assert.False(near.lip.ShouldIgnore(near.point, near.normal, near.gap, true, false));
            Assert.True(near.lip.TryResolveFace(near.point, near.normal, near.gap, out var point, out var normal, out float separation));
            Assert.Equal(p.GroundData.normal.z, normal.z, 3);
            Assert.Equal(0f, separation, 3);
            Assert.True(point.z < 12f);
        }
    }
}
