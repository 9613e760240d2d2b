/*
 * Replaces the ordinary movement step in PlayerMovement.FixedUpdate: the transpiler puts a call to
 * TryMove before the ApplyMovement and ApplyHorizontalDrag pair and skips that pair whenever
 * TryMove returns true. TryMove gates on player state, reads camera yaw and move input, then hands
 * the step to a crouch slide, to stock movement on drag-overriding terrain, or to its own ground
 * or air acceleration. Static sample fields carry the last yaw between steps to tell which way the
 * view turns.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SourceGolf
{
    [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
    internal static class MovementPatch
    {
        /// <summary>
        /// Private game members are bound once at class load, so each step calls them without
        /// looking them up.
        /// </summary>
        internal static readonly Func<PlayerMovement, bool> CanMove = AccessTools.MethodDelegate<Func<PlayerMovement, bool>>(AccessTools.Method(typeof(PlayerMovement), "CanMove"));
        private static readonly Action<PlayerMovement> UpdateSpeed = AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "UpdateMovementSpeed"));
        private static readonly AccessTools.FieldRef<PlayerMovement, float> Speed = AccessTools.FieldRefAccess<PlayerMovement, float>("speed");
        private static readonly AccessTools.FieldRef<PlayerMovement, bool> HardReversal = AccessTools.FieldRefAccess<PlayerMovement, bool>("turningOnADime");
        private static readonly AccessTools.FieldRef<PlayerMovement, bool> Suppressed = AccessTools.FieldRefAccess<PlayerMovement, bool>("movementSuppressedUntilInputReleased");
        private static readonly AccessTools.FieldRef<PlayerMovement, float> TargetYaw = AccessTools.FieldRefAccess<PlayerMovement, float>("targetYaw");
        private static readonly AccessTools.FieldRef<OrbitCameraModule, bool> LockedYaw = AccessTools.FieldRefAccess<OrbitCameraModule, bool>("yawLockedToSubjectForward");
        internal static readonly Action<PlayerMovement, Vector3> SetVelocity = AccessTools.MethodDelegate<Action<PlayerMovement, Vector3>>(AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity"));
        private static readonly AccessTools.FieldRef<PlayerMovement, bool> JumpPad = AccessTools.FieldRefAccess<PlayerMovement, bool>("lastUngroundedDueToJumpPad");
        internal static readonly AccessTools.FieldRef<PlayerMovement, Vector3> StockInput = AccessTools.FieldRefAccess<PlayerMovement, Vector3>("worldMoveVector3d");
        private static readonly Action<PlayerMovement> StockMove = AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "ApplyMovement"));
        private static readonly Action<PlayerMovement> StockDrag = AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "ApplyHorizontalDrag"));
        /// <summary>
        /// State for SampleTurn, kept across steps for one player and camera; a change of either
        /// resets the turn side.
        /// </summary>
        private static PlayerMovement sampledPlayer;
        private static CameraModule sampledCamera;
        private static double lastSample;
        private static float sampledYaw;
        private static int sampledFrame;
        private static int turnSide;

        /// <summary>
        /// Requires exactly one sequence of ldarg.0, call ApplyMovement, ldarg.0, call
        /// ApplyHorizontalDrag and throws otherwise; the loop bound guarantees an instruction after
        /// the pair.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            var instructions = new List<CodeInstruction>(source);
            var apply = AccessTools.Method(typeof(PlayerMovement), "ApplyMovement");
            var drag = AccessTools.Method(typeof(PlayerMovement), "ApplyHorizontalDrag");
            int insert = -1;
            for (int i = 0; i + 4 < instructions.Count; i++)
                if (instructions[i].opcode == OpCodes.Ldarg_0 && instructions[i + 1].Calls(apply) &&
                    instructions[i + 2].opcode == OpCodes.Ldarg_0 && instructions[i + 3].Calls(drag))
                {
                    if (insert >= 0) throw new InvalidOperationException("Multiple ordinary movement branches in this game build.");
                    insert = i;
                }
            if (insert < 0) throw new InvalidOperationException("Could not identify this game's ordinary movement branch.");

            var skip = generator.DefineLabel();
            // The skip label sits after the pair, so a true result bypasses both calls.
            instructions[insert + 4].labels.Add(skip);
            var entry = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the pair's labels onto the new entry makes every jump into the pair pass
            // through TryMove first.
            entry.labels.AddRange(instructions[insert].labels);
            instructions[insert].labels.Clear();
            instructions.InsertRange(insert, new[] { entry,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MovementPatch), nameof(TryMove))),
                new CodeInstruction(OpCodes.Brtrue, skip) });
            return instructions;
        }

        internal static bool IsPadFlight(PlayerMovement player) { return !player.IsGrounded && JumpPad(player); }

        /// <summary>
        /// The last test needs a non-kinematic body and, on the ground, a normal with positive y,
        /// which TryMove divides by when flattening input onto the slope.
        /// </summary>
        internal static bool CanApplyMovement(PlayerMovement player)
        {
            if (!Plugin.MovementEnabled || player.IsInSpringBootsJump ||
                IsPadFlight(player) && !DashJump.HasJumpedFromPad(player) ||
                player.IsRespawningOrDrowning || player.IsWadingInWater || !CanMove(player))
                return false;
            var golfer = player.PlayerInfo.AsGolfer;
            if (golfer.IsAimingSwing || golfer.IsChargingSwing || golfer.IsSwinging || CrouchSlide.ItemBlocksMovement(player)) return false;
            return !player.PlayerInfo.Rigidbody.isKinematic && (!player.IsGrounded || player.GroundData.normal.y > 0.001f);
        }

        private static bool TryMove(PlayerMovement player)
        {
            // Returning false lets the stock movement pair run.
            if (!CanApplyMovement(player)) return false;
            var body = player.PlayerInfo.Rigidbody;
            var inventory = player.PlayerInfo.Inventory;
            bool usingItem = inventory.IsUsingItemAtAll || inventory.IsAimingItem;
            // With the boomstick, only a slide driven by the stock input vector is handled;
            // otherwise stock movement runs.
            if (usingItem && inventory.GetEffectivelyEquippedItem(true) == ItemType.Boomstick)
            {
                if (!CrouchSlide.TrySlide(player, StockInput(player), out var boom)) return false;
                SetVelocity(player, boom);
                return true;
            }
            var golfer = player.PlayerInfo.AsGolfer;
            // Without a usable camera yaw, only a slide with zero input is tried; anything else
            // falls back to stock movement.
            if (!TryGetYaw(out float yaw, usingItem))
            {
                if (!CrouchSlide.TrySlide(player, Vector3.zero, out var stop)) return false;
                SetVelocity(player, stop);
                return true;
            }
            Vector2 move = Suppressed(player) ? Vector2.zero : PlayerInput.Controls.Gameplay.Move.ReadValue<Vector2>();
            yaw = FreeLook.GetHeading(player, yaw, out bool freeLook);
            int turn = SampleTurn(player, yaw, freeLook);
            if (!player.IsGrounded && Plugin.Assisted.Value && !freeLook)
                AirAcceleration.Assist(ref move.x, ref move.y, turn, Plugin.Tuning.AllowForwardOnlyAssist);
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            // Input is rotated into the world by yaw: at yaw 90, forward input (0, 1) becomes
            // world +x.
            var vector = rotation * new Vector3(move.x, 0f, move.y);
            if (CrouchSlide.TrySlide(player, vector, out var target))
            {
                SetVelocity(player, target);
                return true;
            }
            // The body faces the view only when no item is in use and the golfer can rotate;
            // clearing vertical angular velocity leaves MoveRotation as the only yaw change.
            if (!usingItem && golfer.CanRotate())
            {
                TargetYaw(player) = yaw;
                body.MoveRotation(rotation);
                var turning = body.angularVelocity;
                turning.y = 0f;
                body.angularVelocity = turning;
            }
            if (player.IsGrounded &&
                (player.PlayerInfo.Input.IsHoldingWalk || CrouchSlide.Mode(player) == Stance.Crouched))
                vector *= GameManager.PlayerMovementSettings.WalkSpeedFactor;
            // Drag-overriding terrain keeps the stock movement and drag, fed this step's rotated
            // input through worldMoveVector3d; the finally block restores the previous input even
            // if they throw.
            if (player.IsGrounded && player.GroundTerrainType != GroundTerrainType.None &&
                TerrainManager.Settings.LayerSettings.TryGetValue(player.GroundTerrainDominantGlobalLayer, out var terrain) &&
                terrain.DoesOverridePlayerDrag)
            {
                var wishInput = StockInput(player);
                StockInput(player) = vector;
                try { StockMove(player); StockDrag(player); } finally { StockInput(player) = wishInput; }
                return true;
            }
            // UpdateSpeed runs with turningOnADime cleared, and the flag is restored afterwards,
            // even on an exception.
            bool accelerateReversal = HardReversal(player);
            HardReversal(player) = false;
            try { UpdateSpeed(player); } finally { HardReversal(player) = accelerateReversal; }
            if (player.IsGrounded)
            {
                var groundData = player.GroundData;
                var normal = groundData.normal.normalized;
                // These two axes span the ground plane; on flat ground they are world +x and +z.
                // Velocity along the normal passes through unchanged when the parts are
                // recombined.
                var uphill = Vector3.Cross(normal, Vector3.forward).normalized;
                var across = Vector3.Cross(uphill, normal);
                var velocity = player.Velocity;
                float ramp = Vector3.Dot(velocity, uphill), lateral = Vector3.Dot(velocity, across);
                // Subtracting up times dot(v, n)/n.y zeroes the input's normal part, moving it
                // onto the slope plane; it then gets back its original length.
                var desired = vector - Vector3.up * Vector3.Dot(vector, normal) / normal.y;
                desired = desired.normalized * vector.magnitude;
                // GroundMovement.Step updates both components by reference from their targets, the
                // current speed and the step length.
                GroundMovement.Step(ref ramp, ref lateral, Vector3.Dot(desired, uphill), Vector3.Dot(desired, across), Speed(player), Time.fixedDeltaTime);
                SetVelocity(player, uphill * ramp + across * lateral + normal * Vector3.Dot(velocity, normal));
            }
            else
            {
                // In the air only horizontal velocity changes; vertical speed is kept.
                var velocity = body.linearVelocity;
                AirAcceleration.Step(ref velocity.x, ref velocity.z, vector.x, vector.z, Speed(player), Time.fixedDeltaTime,
                    Plugin.Tuning.Acceleration, Plugin.Tuning.DirectionalCap);
                body.linearVelocity = velocity;
            }
            return true;
        }
        /// <summary>
        /// Returns the sign of the yaw change since the previous step: 1, -1, or 0 below 0.015
        /// degrees. Free look, another player or camera, or a gap over 1.5 fixed steps resets it.
        /// Example: 359 then 1 changes by 2, giving 1.
        /// </summary>
        private static int SampleTurn(PlayerMovement player, float yaw, bool independentLook)
        {
            var camera = CameraModuleController.CurrentModule;
            double now = Time.fixedTimeAsDouble;
            if (independentLook || sampledPlayer != player || camera != sampledCamera ||
                now - lastSample > 1.5 * Time.fixedDeltaTime) turnSide = 0;
            else if (Time.frameCount != sampledFrame)
            {
                // Extra fixed steps in one rendered frame keep the side found at that frame's
                // first step.
                float difference = Mathf.DeltaAngle(sampledYaw, yaw);
                turnSide = Mathf.Abs(difference) < 0.015f ? 0 : difference > 0 ? 1 : -1;
            }
            // Storing null after free look forces a reset at the next sample.
            sampledPlayer = independentLook ? null : player;
            sampledCamera = camera;
            sampledFrame = Time.frameCount;
            sampledYaw = yaw;
            lastSample = now;
            return turnSide;
        }

        /// <summary>
        /// Orbit yaw is used unless it is locked to the subject's forward, which is allowed while
        /// an item is in use; first-person yaw is accepted; a transition or any other mode yields
        /// false.
        /// </summary>
        internal static bool TryGetYaw(out float yaw, bool allowLockedOrbit = false)
        {
            yaw = 0f;
            if (CameraModuleController.IsTransitioning) return false;
            if (CameraModuleController.CurrentModuleType == CameraModuleType.Orbit && CameraModuleController.TryGetOrbitModule(out var orbit))
            {
                if (allowLockedOrbit || !LockedYaw(orbit)) { yaw = orbit.Yaw; return true; }
            }
            if (CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson &&
                CameraModuleController.TryGetFirstPersonModule(out var firstPerson)) { yaw = firstPerson.Yaw; return true; }
            return false;
        }
    }
}
