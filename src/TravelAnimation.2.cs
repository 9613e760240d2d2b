/*
 * Harmony patches on player movement and animator updates reshape each visible player's animation
 * so the body faces and leans into its actual travel direction. Per-player state lives in a Pose
 * held in a weak table keyed by the PlayerMovement. Each Update, a prefix first undoes the bone
 * and root changes left over from the previous LateUpdate. The Update postfix then drives the
 * stance controller and, for grounded players in ordinary movement, saves six animator floats and
 * replaces them with forward-only gait values; the OnPreLateBUpdate prefix puts those floats back.
 * The LateUpdate postfix turns the root toward the travel heading, tilts it during look-steered
 * dives and slides, and adds a sprint lean with swept-back arms.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SourceGolf;

[HarmonyPatch]
internal static class TravelAnimation {
    /// <summary>
    /// Hashes of the six locomotion floats that SetGait overrides; SetGait writes them by index and
    /// OriginalParameters stores them in the same order, so the order matters.
    /// </summary>
    private static readonly int[] Parameters = {
        Animator.StringToHash("Input magnitude"),
        Animator.StringToHash("Smooth input right"),
        Animator.StringToHash("Smooth input forward"),
        Animator.StringToHash("Smoothed horizontal speed"),
        Animator.StringToHash("Movement local yaw"),
        Animator.StringToHash("Strafe strength")
    };

    /// <summary>
    /// Reads the private animator field of a PlayerAnimatorIo through a Harmony field reference,
    /// used both to save and to overwrite animator parameters.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAnimatorIo, Animator> AnimatorOf =
        AccessTools.FieldRefAccess<PlayerAnimatorIo, Animator>("animator");

    /// <summary>
    /// Horizontal speed thresholds in m/s: below IdleSpeed a player counts as stopped, from
    /// RunSpeed the run gait is used, and above SprintSpeed the sprint lean blends in.
    /// </summary>
    private const float IdleSpeed = 0.2f;
    private const float RunSpeed = 4f;
    private const float SprintSpeed = 20f;
    /// <summary>
    /// How long, in seconds, GetGaitSpeed keeps reporting the last moving or running gait after
    /// speed drops below its threshold.
    /// </summary>
    private const double GaitGraceSeconds = 0.1;
    /// <summary>
    /// Grounded heading turn limit; at a frame time of 1/60 s it allows 36 degrees per frame.
    /// </summary>
    private const float GroundTurnDegreesPerSecond = 2160f;
    /// <summary>
    /// Weak keys let each Pose be collected together with its PlayerMovement, so the pose itself
    /// needs no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerMovement, Pose> Poses = new();
    /// <summary>
    /// Holds every StancePose registered as active so they can be disposed later; being a HashSet,
    /// the repeated Add each Update does nothing extra.
    /// </summary>
    private static readonly HashSet<StancePose> Controllers = new();

    /// <summary>
    /// Only marks the request; SetGait hands it to the stance controller on the next Update and
    /// then clears it.
    /// </summary>
    internal static void RequestFlip(PlayerMovement player) {
        Poses.GetValue(player, movement => new Pose(movement)).FlipRequested = true;
    }

    /// <summary>
    /// Disposes every registered controller first and clears the set only afterwards, since a
    /// HashSet cannot be modified while it is being enumerated.
    /// </summary>
    internal static void ClearControllers() {
        foreach (var controller in Controllers) {
            controller.Dispose();
        }
        Controllers.Clear();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "OnWillBeDestroyed")]
    private static void RemoveController(PlayerMovement __instance) {
        if (Poses.TryGetValue(__instance, out var pose) && pose.LowPose != null) {
            pose.LowPose.Dispose();
            Controllers.Remove(pose.LowPose);
        }
    }

    /// <summary>
    /// True while the player is in plain on-foot movement: visible, with bones, and not respawning,
    /// knocked out, wading, diving, seated in a cart, emoting, fully frozen, swinging or using an
    /// item.
    /// </summary>
    private static bool Ordinary(PlayerMovement player) {
        var info = player.PlayerInfo;
        return Plugin.MovementEnabled && player.IsVisible && info && info.BonesParent &&
               !player.IsRespawningOrDrowning && !player.IsKnockedOutOrRecovering &&
               !player.IsWadingInWater && player.DivingState == DivingState.Standing &&
               !info.ActiveGolfCartSeat.IsValid() && info.EmoteBeingPlayed == Emote.None &&
               info.AsHittable.FrozenState != FrozenState.AllFrozen &&
               !info.AsGolfer.IsAimingSwing && !info.AsGolfer.IsChargingSwing &&
               !info.AsGolfer.IsSwinging && !info.Inventory.IsUsingItemAtAll && !info.Inventory.IsAimingItem;
    }

    /// <summary>
    /// Remote players use the networked rigidbody velocity; when they are grounded on a rigidbody,
    /// that surface's velocity at their position is subtracted, so riding a moving platform does
    /// not read as walking. The vertical part is zeroed in all cases.
    /// </summary>
    private static Vector3 HorizontalVelocity(PlayerMovement player) {
        var velocity = player.isLocalPlayer ? player.Velocity : player.PlayerInfo.AsEntity.NetworkRigidbody.velocity;
        var ground = player.GroundData;
        if (!player.isLocalPlayer && player.IsGrounded && ground.hasRigidbody && ground.rigidbody)
            velocity -= ground.rigidbody.GetPointVelocity(player.transform.position);
        velocity.y = 0f;
        return velocity;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    private static void Restore(PlayerMovement __instance) {
        if (Poses.TryGetValue(__instance, out var pose)) pose.RestoreRotations();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
    private static void RestoreBeforePhysics(PlayerMovement __instance) {
        // FixedUpdate may run before the next Update, so the same restore happens here; a second
        // call does nothing because RestoreRotations clears its flags.
        Restore(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    private static void SetGait(PlayerMovement __instance) {
        var mode = CrouchSlide.Mode(__instance);
        Poses.TryGetValue(__instance, out var existingPose);
        // A controller is updated while crouched or sliding, while one already exists, or when a
        // flip is pending; an existing controller is registered again only for a low stance or a
        // flip.
        if (mode != Stance.Standing || existingPose?.LowPose != null || existingPose?.FlipRequested == true) {
            var pose = existingPose ?? Poses.GetValue(__instance, movement => new Pose(movement));
            pose.LowPose ??= new StancePose();
            if (mode != Stance.Standing || pose.FlipRequested) Controllers.Add(pose.LowPose);
            if (Plugin.MovementEnabled) {
                // Airborne means off the ground while not diving, knocked out, respawning, hidden,
                // seated in a cart or fully frozen.
                var airborne = !__instance.IsGrounded && __instance.DivingState == DivingState.Standing &&
                    !__instance.IsKnockedOutOrRecovering && !__instance.IsRespawningOrDrowning &&
                    __instance.IsVisible && !__instance.PlayerInfo.ActiveGolfCartSeat.IsValid() &&
                    __instance.PlayerInfo.AsHittable.FrozenState != FrozenState.AllFrozen;
                pose.LowPose.UpdateController(AnimatorOf(__instance.PlayerInfo.AnimatorIo), mode, __instance.IsGrounded,
                    airborne, pose.FlipRequested);
            }
            // The request is cleared every time this block runs, even with movement disabled, so
            // one request reaches the controller at most once.
            pose.FlipRequested = false;
        }
        // Outside ordinary grounded movement, the animator keeps the game's values and the gait
        // grace timers are reset.
        if (!Ordinary(__instance) || !__instance.IsGrounded) {
            if (Poses.TryGetValue(__instance, out var pose)) pose.ResetGait();
            return;
        }

        var animator = AnimatorOf(__instance.PlayerInfo.AnimatorIo);
        if (!animator || !animator.isActiveAndEnabled) return;

        var store = Poses.GetValue(__instance, player => new Pose(player));
        // The originals are saved before being overwritten so that RestoreParameters can put them
        // back in the OnPreLateBUpdate prefix.
        for (var i = 0; i < Parameters.Length; i++)
            store.OriginalParameters[i] = animator.GetFloat(Parameters[i]);
        store.HasParameters = true;

        var speed = HorizontalVelocity(__instance).magnitude;
        var graceSpeed = store.GetGaitSpeed(speed, Time.timeAsDouble);
        // Picks the gait: below 0.2 m/s forward is 0 (idle); below 4 m/s, or while crouched, it is
        // the game's walk speed factor; otherwise it is 1. Example: a grace speed of 12 gives
        // forward 1 and a smoothed speed of min(12, 8) = 8.
        var forward = graceSpeed < IdleSpeed ? 0f : graceSpeed < RunSpeed ||
            CrouchSlide.Mode(__instance) == Stance.Crouched ? GameManager.PlayerMovementSettings.WalkSpeedFactor : 1f;
        animator.SetFloat(Parameters[0], forward);
        // Sideways input, local yaw and strafe strength are zeroed so the animation plays facing
        // forward; FaceTravel turns the body instead.
        animator.SetFloat(Parameters[1], 0f);
        animator.SetFloat(Parameters[2], forward);
        animator.SetFloat(Parameters[3], forward == 0f ? 0f : Mathf.Min(graceSpeed, RunSpeed * 2f));
        animator.SetFloat(Parameters[4], 0f);
        animator.SetFloat(Parameters[5], 0f);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAnimatorIo), "OnPreLateBUpdate")]
    private static void RestoreParameters(PlayerInfo ___playerInfo, Animator ___animator) {
        // Restores the floats SetGait saved, at most once per save since HasParameters is cleared;
        // it is skipped when SetGait made no override this frame.
        if (!___playerInfo || !___playerInfo.Movement || !Poses.TryGetValue(___playerInfo.Movement, out var pose) || !pose.HasParameters)
            return;
        for (var i = 0; i < Parameters.Length; i++)
            ___animator.SetFloat(Parameters[i], pose.OriginalParameters[i]);
        pose.HasParameters = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "LateUpdate")]
    private static void FaceTravel(PlayerMovement __instance) {
        var player = __instance;
        var info = player.PlayerInfo;
        // Drop the root bone while crouched, unless a flip is playing.
        if (Plugin.MovementEnabled && CrouchSlide.Mode(player) == Stance.Crouched) {
            var drop = CrouchSlide.AirPoseDrop(player);
            if (drop > 0f && info.BonesParent &&
                (!Poses.TryGetValue(player, out var existing) || !(existing.LowPose?.PlayingFlip ?? false)))
                Poses.GetValue(player, movement => new Pose(movement)).LowerAirPose(drop);
        }

        // Look-steered dives get a root that is pitched to follow the full velocity, instead of
        // the grounded heading logic.
        var aerial = Plugin.MovementEnabled && player.DivingState == DivingState.Diving &&
            DiveSteering.UsesLook(player.DiveType) &&
            player.IsVisible && !player.IsKnockedOutOrRecovering && !player.IsRespawningOrDrowning &&
            info && info.BonesParent && !info.ActiveGolfCartSeat.IsValid() &&
            info.AsHittable.FrozenState != FrozenState.AllFrozen;
        if (!aerial && !Ordinary(player)) {
            // When no override applies, the heading snaps back to the body's forward and the
            // sprint blend is cleared.
            if (Poses.TryGetValue(player, out var pose)) {
                pose.Sprint = 0f;
                pose.Heading = player.transform.forward;
            }
            return;
        }
        var state = Poses.GetValue(player, movement => new Pose(movement));

        if (aerial) {
            var velocity = player.isLocalPlayer ? info.Rigidbody.linearVelocity
                : info.AsEntity.NetworkRigidbody.velocity;
            var horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // The heading only updates above 0.2 m/s of horizontal speed, so a near-vertical fall
            // keeps the last heading.
            if (horizontal.sqrMagnitude >= IdleSpeed * IdleSpeed) state.Heading = horizontal.normalized;
            if (velocity.sqrMagnitude >= IdleSpeed * IdleSpeed) {
                // Builds the root rotation by undoing the body's yaw, turning to the heading yaw,
                // then pitching from the heading onto the velocity direction, all on top of the
                // animated root rotation.
                var look = Quaternion.LookRotation(state.Heading);
                var travel = Quaternion.FromToRotation(state.Heading, velocity.normalized);
                var body = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
                state.SaveRotations();
                state.SetRotation(0, travel * look * Quaternion.Inverse(body) * state.Bones[0].rotation);
            }
            state.Sprint = 0f;
            return;
        }

        var povelocity = HorizontalVelocity(player);
        var speed = povelocity.magnitude;
        if (speed >= IdleSpeed) {
            // Yaw angles in degrees, measured from +Z toward +X; grounded turns are rate-limited,
            // while airborne turns snap straight to the travel direction.
            var target = Mathf.Atan2(povelocity.x, povelocity.z) * Mathf.Rad2Deg;
            var current = Mathf.Atan2(state.Heading.x, state.Heading.z) * Mathf.Rad2Deg;
            var heading = player.IsGrounded
                ? Mathf.MoveTowardsAngle(current, target, GroundTurnDegreesPerSecond * Time.deltaTime)
                : target;
            state.Heading = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
        }
        // Saved before any SetRotation, so that RestoreRotations has the animated values to return
        // to.
        state.SaveRotations();

        var root = state.Bones[0];
        // Signed yaw from the body's facing to the heading, applied to the root about world up.
        // Example: facing +Z while moving toward +X gives 90 degrees.
        var turn = Vector3.SignedAngle(Vector3.ProjectOnPlane(player.transform.forward, Vector3.up),
            state.Heading, Vector3.up);
        state.SetRotation(0, Quaternion.AngleAxis(turn, Vector3.up) * root.rotation);
        var stance = CrouchSlide.Mode(player);
        // Crouching and sliding suppress the sprint pose; sliding with a controller also tilts the
        // root to follow the slope.
        if (stance != Stance.Standing) {
            state.Sprint = 0f;
            if (stance == Stance.Sliding && state.LowPose != null) state.AlignSlide(player);
            return;
        }
        // Sprint moves toward 1 above 20 m/s and toward 0 otherwise, at 8 per second, so a full
        // blend takes 0.125 s; in the air it drops to 0 at once.
        state.Sprint = player.IsGrounded
            ? Mathf.MoveTowards(state.Sprint, speed > SprintSpeed ? 1f : 0f, 8f * Time.deltaTime)
            : 0f;
        if (state.Sprint <= 0f) return;

        // Axis to the body's right; the spine is tilted about it by 32 degrees times Sprint.
        var right = Vector3.Cross(Vector3.up, state.Heading).normalized;
        if (state.Bones[1])
            state.SetRotation(1, Quaternion.AngleAxis(32f * state.Sprint, right) *
                                 state.Bones[1].rotation);
        // Swings one arm back: the upper arm points its forearm behind and down, and the forearm
        // points the wrist behind and slightly up, each offset outward by side (-1 left, +1
        // right).
        void SweepArm(int index, Transform wrist, int side) {
            var upper = state.Bones[index]; var forearm = state.Bones[index + 1];
            if (!upper || !forearm || !wrist) return;
            var target = -state.Heading + side * 0.22f * right;
            Aim(index, forearm, target - 0.33f * Vector3.up);
            Aim(index + 1, wrist, target + 0.08f * Vector3.up);
        }
        // Rotates a bone so its child lies along the given direction, scaled through Slerp from
        // identity. Example: at Sprint 0.5 the bone turns half of the way.
        void Aim(int index, Transform child, Vector3 direction) {
            var bone = state.Bones[index];
            var rotation = Quaternion.FromToRotation(child.position - bone.position, direction);
            state.SetRotation(index, Quaternion.Slerp(Quaternion.identity, rotation, state.Sprint) *
                                     bone.rotation);
        }
        // Indices 2 and 4 are the upper arms; SweepArm uses index + 1 for the matching forearm.
        SweepArm(2, state.LeftWrist, -1);
        SweepArm(4, state.RightWrist, 1);
    }

    /// <summary>
    /// Holds one player's pose state: bone references, gait grace timers, saved animator floats,
    /// and the original and applied rotations and root positions needed to undo one frame's posing.
    /// </summary>
    private sealed class Pose {
        internal StancePose? LowPose;
        internal bool FlipRequested;
        private Vector3 originalRootPosition;
        private Vector3 posedRootPosition;
        private bool movedRoot;
        internal Vector3 Heading;
        internal float Sprint;
        private float movingSpeed;
        /// <summary>
        /// Negative infinity starts the grace window closed, so GetGaitSpeed returns 0 until the
        /// player first moves.
        /// </summary>
        private double lastMoving = double.NegativeInfinity;
        private double lastRunning = double.NegativeInfinity;
        internal bool HasParameters;
        internal readonly float[] OriginalParameters = new float[Parameters.Length];
        internal readonly Transform[] Bones;
        internal readonly Transform LeftWrist;
        internal readonly Transform RightWrist;
        /// <summary>
        /// One slot per entry of Bones: original holds the animated local rotation, and applied
        /// holds what SetRotation last wrote.
        /// </summary>
        private readonly Quaternion[] original = new Quaternion[6];
        private readonly Quaternion[] applied = new Quaternion[6];
        private bool hasRotations;

        internal Pose(PlayerMovement player) {
            var info = player.PlayerInfo;
            Heading = player.transform.forward;
            Transform? leftForearm = null, rightForearm = null;
            // Searches inactive children too; bones that are not found stay null, and
            // SaveRotations and SweepArm skip them.
            foreach (var transform in info.BonesParent.GetComponentsInChildren<Transform>(true))
                switch (transform.name) {
                    case "L_Forearm": leftForearm = transform; break;
                    case "R_Forearm": rightForearm = transform; break;
                    case "L_Wrist": LeftWrist = transform; break;
                    case "R_Wrist": RightWrist = transform; break;
                }
            // Fixed bone order: 0 root, 1 spine, 2 and 3 left upper arm and forearm, 4 and 5 right
            // upper arm and forearm; each upper arm is taken as its forearm's parent.
            Bones = new[] { info.BonesParent, info.Spine1Bone,
                leftForearm ? leftForearm.parent : null, leftForearm,
                rightForearm ? rightForearm.parent : null, rightForearm };
        }

        internal void SetRotation(int index, Quaternion world) {
            Bones[index].rotation = world;
            // Records the resulting local rotation so RestoreRotations can tell whether the
            // animation has since overwritten this bone.
            applied[index] = Bones[index].localRotation;
        }

        internal void ResetGait() {
            lastMoving = lastRunning = double.NegativeInfinity;
            movingSpeed = 0f;
        }

        /// <summary>
        /// Holds the last gait for GaitGraceSeconds after speed dips. Example: at 5 m/s at t=0 it
        /// returns 5; at 2 m/s at t=0.05 it returns max(2, 4) = 4, because running was seen 0.05 s
        /// earlier; with no motion after that, at t=0.16 it returns 0.
        /// </summary>
        internal float GetGaitSpeed(float speed, double now) {
            if (speed >= IdleSpeed) {
                lastMoving = now;
                movingSpeed = speed;
                if (speed >= RunSpeed) lastRunning = now;
            }
            if (now - lastMoving > GaitGraceSeconds) return 0f;
            return now - lastRunning <= GaitGraceSeconds ? Mathf.Max(movingSpeed, RunSpeed) : movingSpeed;
        }

        internal void SaveRotations() {
            for (var i = 0; i < Bones.Length; i++)
                if (Bones[i]) applied[i] = original[i] = Bones[i].localRotation;
            hasRotations = true;
        }

        internal void RestoreRotations() {
            // The root position is put back only if it still sits where the posing left it, within
            // 1 mm; a position the game has moved since is kept.
            if (movedRoot && Bones[0] &&
                (Bones[0].localPosition - posedRootPosition).sqrMagnitude < 0.000001f)
                Bones[0].localPosition = originalRootPosition;
            movedRoot = false;
            if (!hasRotations) return;
            for (var i = 0; i < Bones.Length; i++)
                if (Bones[i] && Quaternion.Angle(Bones[i].localRotation, applied[i]) < 0.05f)
                    Bones[i].localRotation = original[i];
            hasRotations = false;
        }

        internal void AlignSlide(PlayerMovement player) {
            // Tilt the root around the player's position to follow the slope.
            var root = Bones[0];
            var rotation = LowPose.SlopeTilt(player);
            var pivot = player.transform.position;
            originalRootPosition = root.localPosition;
            // Rotating the offset from the pivot swings the root about the player's position
            // rather than about the root itself.
            root.position = pivot + rotation * (root.position - pivot);
            posedRootPosition = root.localPosition;
            movedRoot = true;
            SetRotation(0, rotation * root.rotation);
        }

        /// <summary>
        /// Moves the root straight down by drop in world space and records both positions so
        /// RestoreRotations can undo the move.
        /// </summary>
        internal void LowerAirPose(float drop) {
            var root = Bones[0];
            originalRootPosition = root.localPosition;
            root.position -= Vector3.up * drop;
            posedRootPosition = root.localPosition;
            movedRoot = true;
        }
    }
}
