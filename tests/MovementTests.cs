using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class MovementTests : GameTest
    {
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        static void Near(Vector3 expected, Vector3 actual) => Assert.True((actual - expected).magnitude < 0.01f, $"{actual}, expected {expected}");

        [Fact]
        public void GroundMovementFollowsTheCameraToMoveSpeedAndFrictionStopsIt()
        {
            var player = Range();
            GameScene.Orbit.SetYaw(90f);
            Gameplay.Move.SetValue(new Vector2(0f, 1f));
            GameScene.Step();
            // First step from rest: the acceleration limit, ten times the move speed per second.
            Near(new Vector3(1.2f, 0f, 0f), player.Movement.Velocity);
            GameScene.Steps(30);
            Near(new Vector3(6f, 0f, 0f), player.Movement.Velocity);
            Gameplay.Move.SetValue(Vector2.zero);
            GameScene.Step();
            // Friction takes 8 x speed x dt: 6 -> 5.04 (stock drag would give 5.2).
            Assert.Equal(5.04f, player.Movement.Velocity.x, 2);
            GameScene.Steps(15);
            Assert.Equal(Vector3.zero, player.Movement.Velocity);
        }

        [Fact]
        public void GroundMovementRunsAlongTheSlope()
        {
            // A 20 degree ramp rising toward +z whose top face passes through the origin.
            var ramp = GameScene.AddBox(Vector3.zero, new Vector3(20f, 1f, 60f), name: "Ramp");
            ramp.transform.rotation = Quaternion.Euler(-20f, 0f, 0f);
            ramp.transform.position = new Vector3(0f, -0.5f / Mathf.Cos(20f * Mathf.Deg2Rad), 0f);
            var player = Range(new Vector3(0f, 0.05f, 0f));
            Gameplay.Move.SetValue(new Vector2(0f, 1f));
            GameScene.Steps(30);
            Assert.True(player.Movement.IsGrounded);
            // The move speed along the ramp, not across the ground plane (stock: 6 horizontally).
            var expected = Quaternion.Euler(-20f, 0f, 0f) * new Vector3(0f, 0f, 6f);
            Near(expected, player.Movement.Velocity);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StrafingWhileTurningInTheAirGainsSpeed(bool assisted)
        {
            var player = Range();
            Plugin.Assisted.Value = assisted;
            Gameplay.Move.SetValue(new Vector2(0f, 1f));
            Run(30);
            Gameplay.Look.SetValue(new Vector2(4f, 0f));
            Run(1);
            Gameplay.Jump.Press(); Gameplay.Jump.Release();
            // Classic strafes with the side key; assisted takes forward plus the turn.
            Gameplay.Move.SetValue(assisted ? new Vector2(0f, 1f) : new Vector2(1f, 0f));
            float last = Flat(player.Movement.Velocity);
            for (int i = 1; i < 40; i++)
            {
                Run(1);
                Assert.False(player.Movement.IsGrounded);
                float speed = Flat(player.Movement.Velocity);
                Assert.True(speed > last, $"step {i}: {speed} after {last}");
                last = speed;
            }
            Assert.True(last > 7.8f, last.ToString());
        }

        public enum Gate { MovementOff, Swinging, DragTerrain }

        [Theory]
        [InlineData(Gate.MovementOff, 5.2f)]
        [InlineData(Gate.Swinging, 5.2f)]
        [InlineData(Gate.DragTerrain, 4.4f)]
        public void StockMovementKeepsTheStepWhenModdedMovementCannotApply(Gate gate, float expected)
        {
            if (gate == Gate.DragTerrain)
            {
                // Sand's own drag (80) without its contact friction.
                var sand = TerrainManager.Settings.LayerSettings[TerrainLayer.Sand];
                sand.StaticFriction = sand.DynamicFriction = 0f;
                GameScene.AddBox(new Vector3(0f, 0.05f, 0f), new Vector3(20f, 0.1f, 20f), TerrainLayer.Sand);
            }
            var player = Range(new Vector3(0f, gate == Gate.DragTerrain ? 0.1f : 0f, 0f));
            var movement = player.Movement;
            switch (gate)
            {
                case Gate.MovementOff: Plugin.Config.Bind("Practice", "SoloRangeAirStrafe", true).Value = false; Run(1); break;
                case Gate.Swinging: player.AsGolfer.IsSwinging = true; break;
            }
            Assert.Equal(gate != Gate.MovementOff, Plugin.MovementEnabled);
            GameScene.Step();
            Assert.True(movement.IsGrounded);
            player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 6f);
            GameScene.Step();
            Assert.Equal(expected, movement.Velocity.z, 2);
        }

        [Fact]
        public void FreeLookKeepsTheHeadingWhileHeldAndTurnsTheCameraBackOnRelease()
        {
            var player = Range();
            var freeLook = PlayerInput.Controls.asset.FindAction("Gameplay/" + FreeLook.Name);
            Gameplay.Move.SetValue(new Vector2(0f, 1f));
            Run(20);
            freeLook.Press();
            Gameplay.Look.SetValue(new Vector2(5f, 0f));
            Run(10);
            Assert.Equal(50f, GameScene.Orbit.Yaw, 2);
            Near(new Vector3(0f, 0f, 6f), player.Movement.Velocity);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, player.Movement.Yaw), 2);
            Gameplay.Look.SetValue(Vector2.zero);
            freeLook.Release();
            Run(1);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, GameScene.Orbit.Yaw), 2);
            // Once released, the camera turns freely again and movement follows it.
            GameScene.Orbit.SetYaw(90f);
            Run(50);
            Assert.Equal(90f, GameScene.Orbit.Yaw, 2);
            Near(new Vector3(6f, 0f, 0f), player.Movement.Velocity);
        }

        [Theory]
        // Below the stop speed of 2.4 friction still takes 2.4 x 8 x dt: 1 -> 0.616.
        [InlineData(1f, 0.02f, 0.616f)]
        // A drop larger than the speed stops the body instead of reversing it.
        [InlineData(1f, 0.1f, 0f)]
        public void GroundFrictionHasAStopSpeedFloorAndNeverReverses(float speed, float dt, float expected)
        {
            float x = speed, z = 0f;
            GroundMovement.Step(ref x, ref z, 0f, 0f, 6f, dt);
            Assert.Equal(expected, x, 3);
            Assert.Equal(0f, z);
        }

        [Theory]
        // Input longer than 1 asks for no more than the move speed; half input for half of it.
        [InlineData(0f, 1f, 1f, 1f, 6f)]
        [InlineData(0f, 0.5f, 0f, 1f, 3f)]
        // Above the target only friction acts: 10 -> 8.4.
        [InlineData(10f, 1f, 0f, 0.02f, 8.4f)]
        public void GroundAccelerationIsClampedToTheMoveSpeed(float speed, float wishX, float wishZ, float dt, float expected)
        {
            float x = speed, z = 0f;
            GroundMovement.Step(ref x, ref z, wishX, wishZ, 6f, dt);
            Assert.Equal(expected, Mathf.Sqrt(x * x + z * z), 3);
        }

        [Theory]
        // From rest the gain stops at the cap of 0.96 along the input (the rate allows 1.2) ...
        [InlineData(0f, 0f, 0.02f, 0.96f, 0f)]
        // ... or at the rate, 10 x 6 x dt, when that is smaller.
        [InlineData(0f, 0f, 0.005f, 0.3f, 0f)]
        // Beyond the cap nothing is added and nothing is taken away.
        [InlineData(5f, 0f, 0.02f, 5f, 0f)]
        public void AirAccelerationAddsAlongTheInputUpToItsCap(float vx, float vz, float dt, float expectedX, float expectedZ)
        {
            AirAcceleration.Step(ref vx, ref vz, 1f, 0f, 6f, dt, 10f, 0.96f);
            Assert.Equal(expectedX, vx, 3);
            Assert.Equal(expectedZ, vz, 3);
        }

        [Theory]
        // A clear side input takes that side at the input's length and drops forward.
        [InlineData(0.5f, 0.5f, 0, true, 0.7071f, 0f)]
        // A weak side input leaves the choice to the turn ...
        [InlineData(-0.1f, 1f, 1, true, 1f, 0f)]
        // ... unless forward-only turning is off, or there is no turn.
        [InlineData(0.1f, 1f, 1, false, 0.1f, 1f)]
        [InlineData(0f, 1f, 0, true, 0f, 1f)]
        // Without forward input nothing changes.
        [InlineData(1f, 0f, 1, true, 1f, 0f)]
        public void AssistTurnsForwardInputIntoTheChosenSide(float side, float forward, int turn, bool forwardOnly, float expectedSide, float expectedForward)
        {
            AirAcceleration.Assist(ref side, ref forward, turn, forwardOnly);
            Assert.Equal(expectedSide, side, 3);
            Assert.Equal(expectedForward, forward, 3);
        }
    }
}
