/*
 * Replaces the player's ordinary movement step with custom steering. A transpiler inserts a call
 * to TryMove ahead of the stock movement and drag calls in FixedUpdate, and jumps past those calls
 * when TryMove returns true. TryMove checks CanApplyMovement and reads a camera yaw through
 * TryGetYaw. It turns stick input into a world direction, then either hands the step to crouch
 * sliding, runs stock movement with the modded input on drag-overriding terrain, or writes
 * velocity through GroundMovement or AirAcceleration. SampleTurn keeps static state across fixed
 * steps to report which way the camera is turning, which feeds the airborne assist.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SourceGolf
{
    // The game runs movement as an ordinary call inside its fixed-update branch.
    // Our movement runs first and skips the stock calls when it applied.
    // This intentionally fails if a future game build changes this call shape.
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.FixedUpdate))]
    static class MovementPatch
    {
        /// <summary>
        /// Last sample taken by SampleTurn, compared on the next fixed step to detect a turn and
        /// discarded when the player, camera module or timing no longer match.
        /// </summary>
        static PlayerMovement sampledPlayer;
        static CameraModule sampledCamera;
        static double lastSample;
        static float sampledYaw;
        static int sampledFrame;
        /// <summary>
        /// Last reported turn direction (1, -1 or 0), held unchanged when two samples fall in the
        /// same rendered frame.
        /// </summary>
        static int turnSide;

        /// <summary>
        /// Requires exactly one occurrence of the sequence ldarg.0, ApplyMovement, ldarg.0,
        /// ApplyHorizontalDrag. It emits ldarg.0, call TryMove and brtrue ahead of that sequence,
        /// so true skips both stock calls and false falls through to them.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(source);
            var move = AccessTools.Method(typeof(PlayerMovement), "ApplyMovement");
            var drag = AccessTools.Method(typeof(PlayerMovement), "ApplyHorizontalDrag");
            int found = -1;
            // The i + 4 bound keeps code[found + 4] valid, so the branch target always exists
            // after the matched pair.
            for (int i = 0; i + 4 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldarg_0 ||
                    !code[i + 1].Calls(move) ||
                    code[i + 2].opcode != OpCodes.Ldarg_0 ||
                    !code[i + 3].Calls(drag))
                    continue;
                // A second match would leave the branch to patch ambiguous, so patching stops with
                // an exception instead of choosing one.
                if (found >= 0)
                    throw new InvalidOperationException("Multiple ordinary movement branches in this game build.");
                found = i;
            }
            // An exception here propagates out of PatchAll, which Plugin.Awake catches before
            // unpatching and staying inert.
            if (found < 0)
                throw new InvalidOperationException("Could not identify this game's ordinary movement branch.");

            var start = generator.DefineLabel();
            // The label marks the instruction right after ApplyHorizontalDrag, where control would
            // have continued after the stock calls.
            code[found + 4].labels.Add(start);
            // Labels on the first matched instruction move to the new ldarg.0, so any jump that
            // landed on the stock movement now runs TryMove first.
            var arm = new CodeInstruction(OpCodes.Ldarg_0);
            arm.labels.AddRange(code[found].labels);
            code[found].labels.Clear();
            code.InsertRange(found, new[] {
                arm,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MovementPatch), nameof(TryMove))),
                new CodeInstruction(OpCodes.Brtrue, start)
            });
            return code;
        }

        // Delegates are cached so accepted steering creates no per-frame allocation.
        internal static readonly Func<PlayerMovement, bool> CanMove =
            AccessTools.MethodDelegate<Func<PlayerMovement, bool>>(AccessTools.Method(typeof(PlayerMovement), "CanMove"));
        static readonly Action<PlayerMovement> UpdateSpeed =
            AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "UpdateMovementSpeed"));
        static readonly AccessTools.FieldRef<PlayerMovement, float> Speed = AccessTools.FieldRefAccess<PlayerMovement, float>("speed");
        static readonly AccessTools.FieldRef<PlayerMovement, bool> HardReversal =
            AccessTools.FieldRefAccess<PlayerMovement, bool>("turningOnADime");
        static readonly AccessTools.FieldRef<PlayerMovement, bool> Suppressed =
            AccessTools.FieldRefAccess<PlayerMovement, bool>("movementSuppressedUntilInputReleased");
        static readonly AccessTools.FieldRef<PlayerMovement, float> TargetYaw =
            AccessTools.FieldRefAccess<PlayerMovement, float>("targetYaw");
        static readonly AccessTools.FieldRef<OrbitCameraModule, bool> LockedYaw =
            AccessTools.FieldRefAccess<OrbitCameraModule, bool>("yawLockedToSubjectForward");
        /// <summary>
        /// Writes go through the game's Velocity property setter instead of touching the rigidbody
        /// directly.
        /// </summary>
        static readonly Action<PlayerMovement, Vector3> SetVelocity =
            AccessTools.MethodDelegate<Action<PlayerMovement, Vector3>>(AccessTools.PropertySetter(typeof(PlayerMovement), nameof(PlayerMovement.Velocity)));
        static readonly AccessTools.FieldRef<PlayerMovement, bool> JumpPad =
            AccessTools.FieldRefAccess<PlayerMovement, bool>("lastUngroundedDueToJumpPad");
        static readonly AccessTools.FieldRef<PlayerMovement, Vector3> StockInput =
            AccessTools.FieldRefAccess<PlayerMovement, Vector3>("worldMoveVector3d");
        /// <summary>
        /// Stock movement and drag, called directly only on drag-overriding terrain, because
        /// TryMove returning true skips the transpiled stock calls.
        /// </summary>
        static readonly Action<PlayerMovement> StockMove =
            AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "ApplyMovement"));
        static readonly Action<PlayerMovement> StockDrag =
            AccessTools.MethodDelegate<Action<PlayerMovement>>(AccessTools.Method(typeof(PlayerMovement), "ApplyHorizontalDrag"));

        /// <summary>
        /// Returns false, leaving stock movement to run, when the mod is off or the player is in a
        /// spring-boots jump, airborne from a jump pad, respawning, drowning or wading. It also
        /// returns false when the game says the player can't move, or when the golfer is aiming,
        /// charging or swinging, or using or aiming an item. The last check rejects a kinematic
        /// body and, when grounded, ground whose normal is almost horizontal, because the grounded
        /// branch of TryMove divides by normal.y.
        /// </summary>
        internal static bool CanApplyMovement(PlayerMovement player)
        {
            if (!Plugin.MovementEnabled || player.IsInSpringBootsJump ||
                (!player.IsGrounded && JumpPad(player)) ||
                player.IsRespawningOrDrowning || player.IsWadingInWater ||
                !CanMove(player)) return false;
            var golfer = player.PlayerInfo.AsGolfer;
            var inventory = player.PlayerInfo.Inventory;
            if (golfer.IsAimingSwing || golfer.IsChargingSwing || golfer.IsSwinging ||
                inventory.IsUsingItemAtAll || inventory.IsAimingItem) return false;
            return !player.PlayerInfo.Rigidbody.isKinematic && (!player.IsGrounded || player.GroundData.normal.y > 0.001f);
        }

        /// <summary>
        /// Returns true when it has set this step's velocity itself, which makes the patched
        /// FixedUpdate skip stock movement and drag; false leaves the stock calls to run.
        /// </summary>
        static bool TryMove(PlayerMovement player)
        {
            if (!CanApplyMovement(player)) return false;

            var body = player.PlayerInfo.Rigidbody;
            var golfer = player.PlayerInfo.AsGolfer;
            // With no usable yaw (a camera transition, or an orbit camera locked to the subject),
            // only a slide fed zero input can still claim the step.
            if (!TryGetYaw(out var yaw, false))
            {
                if (CrouchSlide.TrySlide(player, Vector3.zero, out var slide))
                {
                    SetVelocity(player, slide);
                    return true;
                }
                return false;
            }
            // While the game suppresses movement until the stick is released, input counts as zero
            // but the step is still handled here.
            var input = Suppressed(player) ? Vector2.zero :
                PlayerInput.Controls.Gameplay.Move.ReadValue<Vector2>();
            // FreeLook may replace the heading; independentLook turns off turn sampling and the
            // air assist.
            yaw = FreeLook.GetHeading(player, yaw, out bool independentLook);
            var turn = SampleTurn(player, yaw, independentLook);
            // The assist runs only while airborne with assisted strafing on, and may rewrite both
            // input axes using the sampled turn side.
            if (!player.IsGrounded && Plugin.Assisted.Value && !independentLook)
                AirAcceleration.Assist(ref input.x, ref input.y, turn,
                    Plugin.Tuning.AllowForwardOnlyAssist);
            // Input x is right and y is forward relative to the yaw. For example, yaw 90 with
            // input (0,1) gives a world direction of about (1,0,0).
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            var direction = rotation * new Vector3(input.x, 0f, input.y);
            // When the golfer may rotate, the body turns to the yaw, TargetYaw is set to match,
            // and vertical spin is cleared so physics doesn't carry on turning it.
            if (golfer.CanRotate())
            {
                TargetYaw(player) = yaw;
                body.MoveRotation(rotation);
                var spin = body.angularVelocity;
                spin.y = 0f;
                body.angularVelocity = spin;
            }
            // A slide started or continued with this direction takes over the whole step.
            if (CrouchSlide.TrySlide(player, direction, out var launched))
            {
                SetVelocity(player, launched);
                return true;
            }
            // Crouching on the ground scales the input direction by the game's walk factor.
            if (player.IsGrounded && CrouchSlide.Mode(player) == Stance.Crouched)
                direction *= GameManager.PlayerMovementSettings.WalkSpeedFactor;

            // Terrain that overrides player drag keeps stock movement; only the input is modded.
            if (player.IsGrounded && player.GroundTerrainType != GroundTerrainType.NONE &&
                TerrainManager.Settings.LayerSettings.TryGetValue(player.GroundTerrainDominantGlobalLayer, out var terrain) &&
                terrain.DoesOverridePlayerDrag)
            {
                // The modded direction sits in the game's input field only during the two stock
                // calls; finally restores the old value even if they throw.
                var stock = StockInput(player);
                StockInput(player) = direction;
                try { StockMove(player); StockDrag(player); }
                finally { StockInput(player) = stock; }
                return true;
            }
            // UpdateSpeed is called with the reversal flag forced off, and the flag's earlier
            // value is restored afterwards, even on an exception.
            var hardReversal = HardReversal(player);
            HardReversal(player) = false;
            try { UpdateSpeed(player); }
            finally { HardReversal(player) = hardReversal; }
            if (player.IsGrounded)
            {
                var ground = player.GroundData;
                var normal = ground.normal.normalized;
                // Builds an orthonormal frame on the ground plane. On flat ground with normal
                // (0,1,0), right is (1,0,0) and forward is (0,0,1).
                var right = Vector3.Cross(normal, Vector3.forward).normalized;
                var forward = Vector3.Cross(right, normal);
                var velocity = player.Velocity;
                var side = Vector3.Dot(velocity, right);
                var heading = Vector3.Dot(velocity, forward);

                // Lifts the flat direction vertically onto the ground plane, then restores its
                // length so slopes don't shorten it. For example, (0,0,1) on a normal of about
                // (0,0.707,-0.707) becomes (0,1,1), then is scaled back to length 1.
                var intended = direction - Vector3.up * (Vector3.Dot(direction, normal) / normal.y);
                intended = intended.normalized * direction.magnitude;
                GroundMovement.Step(ref side, ref heading, Vector3.Dot(intended, right),
                    Vector3.Dot(intended, forward), Speed(player), Time.fixedDeltaTime);
                // Only the in-plane components are replaced; velocity along the normal is kept.
                SetVelocity(player, right * side + forward * heading + normal * Vector3.Dot(velocity, normal));
            }
            else
            {
                // In the air only horizontal x and z are stepped, so vertical velocity is
                // untouched.
                var velocity = body.linearVelocity;
                AirAcceleration.Step(ref velocity.x, ref velocity.z, direction.x, direction.z,
                    Speed(player), Time.fixedDeltaTime, Plugin.Tuning.Acceleration, Plugin.Tuning.DirectionalCap);
                body.linearVelocity = velocity;
            }
            return true;
        }

        /// <summary>
        /// Resets to 0 when look is independent, the player or camera module changed, or more than
        /// 1.5 fixed steps passed since the last sample; at a 0.02 s step, a gap over 0.03 s
        /// resets. A new sign is computed at most once per rendered frame, and yaw changes under
        /// 0.015 degrees count as no turn.
        /// </summary>
        static int SampleTurn(PlayerMovement player, float yaw, bool independentLook)
        {
            var camera = CameraModuleController.CurrentModule;
            var now = Time.fixedTimeAsDouble;
            var interval = 1.5 * Time.fixedDeltaTime;
            if (independentLook || sampledPlayer != player || camera != sampledCamera || now - lastSample > interval)
                turnSide = 0;
            else if (Time.frameCount != sampledFrame)
            {
                var delta = Mathf.DeltaAngle(sampledYaw, yaw);
                turnSide = Mathf.Abs(delta) < 0.015f ? 0 : delta > 0f ? 1 : -1;
            }
            // Storing null under independent look forces the next call to reset too.
            sampledPlayer = independentLook ? null : player;
            sampledCamera = camera;
            sampledFrame = Time.frameCount;
            sampledYaw = yaw;
            lastSample = now;
            return turnSide;
        }

        /// <summary>
        /// Yields the yaw of an orbit camera (unless its yaw is locked and allowLockedOrbit is
        /// false) or of a first-person camera. Any other module, or a camera transition, returns
        /// false with yaw 0.
        /// </summary>
        internal static bool TryGetYaw(out float yaw, bool allowLockedOrbit = false)
        {
            yaw = 0f;
            if (CameraModuleController.IsTransitioning) return false;
            if (CameraModuleController.CurrentModuleType == CameraModuleType.ORBIT &&
                CameraModuleController.TryGetOrbitModule(out var orbit) &&
                (allowLockedOrbit || !LockedYaw(orbit)))
            {
                yaw = orbit.Yaw;
                return true;
            }
            if (CameraModuleController.CurrentModuleType == CameraModuleType.FIRST_PERSON &&
                CameraModuleController.TryGetFirstPersonModule(out var firstPerson))
            {
                yaw = firstPerson.Yaw;
                return true;
            }
            return false;
        }
    }
}
