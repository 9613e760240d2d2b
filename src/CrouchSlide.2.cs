/*
 * Adds crouching and sliding for the local player through Harmony patches on PlayerMovement, dive
 * transitions and the camera modules. Stance lives in States, and a player with no entry counts as
 * standing, so going back to Standing removes the entry. The FixedUpdate prefix picks a stance
 * from the crouch input, eligibility and headroom; Set then reshapes the colliders and, in the
 * air, moves the body so the collider top stays put. TrySlide turns ground velocity into slide
 * velocity, FinishLanding turns a crouched dive landing into a slide, and camera postfixes lower
 * the view by half the standing height while not standing.
 */
using HarmonyLib;
using Mirror;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace SourceGolf;

[HarmonyPatch]
static class CrouchSlide
{
    /// <summary>
    /// Elapsed and Grace feed SlideRetention. Landed holds whether the player was airborne when the
    /// last FixedUpdate prefix ran, so being grounded while it is true marks a touchdown.
    /// AirHeadHeight is the target head height above the feet for an air crouch.
    /// </summary>
    sealed class State
    {
        internal Stance Mode;
        internal float Elapsed, Grace;
        internal bool Landed;
        internal float? AirHeadHeight;
    }

    static readonly Dictionary<PlayerMovement, State> States = new();
    /// <summary>
    /// Shared buffer for CanStand; a completely filled buffer counts as blocked, since further hits
    /// may have been cut off.
    /// </summary>
    static readonly Collider[] Overlaps = new Collider[64];
    /// <summary>
    /// These read the game's base collider settings, which Height and ApplyShape scale by the
    /// character scale before use.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Upright =
        AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("uprightColliderDefaultSettings");
    static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Hittable =
        AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("hittableColliderDefaultSettings");
    static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Giant =
        AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("jumboBurgerGiantPlayerCollisionColliderDefaultSettings");
    static readonly AccessTools.FieldRef<PlayerMovement, CapsuleCollider> GiantCollider =
        AccessTools.FieldRefAccess<PlayerMovement, CapsuleCollider>("jumboBurgerGiantPlayerCollisionCollider");
    /// <summary>
    /// Calling this also runs the CaptureLanding and FinishLanding patches, but a target of None
    /// never passes CaptureLanding.
    /// </summary>
    static readonly System.Action<PlayerMovement, DivingState> SetDiveState =
        AccessTools.MethodDelegate<System.Action<PlayerMovement, DivingState>>(
            AccessTools.Method(typeof(PlayerMovement), "SetDivingState"));

    /// <summary>
    /// A null or untracked player reads as Standing.
    /// </summary>
    internal static Stance Mode(PlayerMovement p) =>
        p && States.TryGetValue(p, out var s) ? s.Mode : Stance.Standing;

    internal static float Height(PlayerMovement p) =>
        Upright(p).height * p.GetEffectiveCharacterScale();

    /// <summary>
    /// When any of these fail, BeforePhysics forces the player back to standing.
    /// </summary>
    static bool Eligible(PlayerMovement p) => p.IsVisible && !p.IsRespawningOrDrowning
        && !p.IsKnockedOutOrRecovering && !p.IsWadingInWater
        && !p.PlayerInfo.ActiveGolfCartSeat.IsValid() && p.PlayerInfo.AsHittable.FrozenState != FrozenState.Frozen
        && !p.PlayerInfo.AsSpectator.IsSpectating && !p.PlayerInfo.AsGolfer.IsMatchResolved;

    /// <summary>
    /// A low shape halves the height and lowers the center by half the removed height, so the
    /// capsule bottom stays where it was. For example, height 2 with center y 1 becomes height 1
    /// with center y 0.5. The radius is capped at half the new height so the capsule stays valid.
    /// With low false, the scaled base settings are restored.
    /// </summary>
    static void ApplyShape(PlayerMovement p, bool low)
    {
        var scale = p.GetEffectiveCharacterScale();
        void Apply(CapsuleCollider collider, CapsuleColliderSettings original)
        {
            if (!collider) return;
            var scaled = original.Scale(scale);
            if (low)
            {
                var height = CrouchGeometry.LowHeight(scaled.height);
                scaled.localCenter.y -= (scaled.height - height) * 0.5f;
                scaled.height = height;
                scaled.radius = Mathf.Min(scaled.radius, scaled.height * 0.5f);
            }
            scaled.ApplyTo(collider);
        }
        Apply(p.UprightCollider, Upright(p));
        Apply(p.HittableCollider, Hittable(p));
        Apply(GiantCollider(p), Giant(p));
    }

    /// <summary>
    /// Only crossing between standing and not standing reshapes the colliders; switching between
    /// Crouched and Sliding changes only the stored mode.
    /// </summary>
    static void Set(PlayerMovement p, Stance mode, bool moveFeet = false)
    {
        var prior = Mode(p);
        if (prior == mode) return;
        float? airHead = null;
        // For a mid-air crouch, the target head height is the current head offset minus the foot
        // shift. With height 2 the shift is 1, so a head 1.7 above the feet gives a target of 0.7.
        if (prior == Stance.Standing && mode == Stance.Crouched && !p.IsGrounded && p.PlayerInfo.HeadBone)
        {
            var height = Height(p);
            var shift = CrouchGeometry.FootShift(height, CrouchGeometry.LowHeight(height), false);
            airHead = p.PlayerInfo.HeadBone.position.y - p.transform.position.y - shift;
        }
        if ((prior == Stance.Standing) != (mode == Stance.Standing))
        {
            // Crouching raises the body by the removed height, and standing lowers it by the same
            // amount: at height 2 that is +1 and -1. This keeps the collider top in place while
            // the feet tuck up. The transform is synced at once to the body's new position.
            if (moveFeet)
            {
                var from = Height(p);
                var to = CrouchGeometry.LowHeight(from);
                var shift = mode == Stance.Standing
                    ? CrouchGeometry.FootShift(to, from, false)
                    : CrouchGeometry.FootShift(from, to, false);
                var body = p.PlayerInfo.Rigidbody;
                body.position += Vector3.up * shift;
                p.transform.position = body.position;
            }
            ApplyShape(p, mode != Stance.Standing);
        }
        // Removing the entry resets Elapsed, Grace and Landed for the next crouch.
        if (mode == Stance.Standing) { States.Remove(p); return; }
        if (!States.TryGetValue(p, out var state)) States[p] = state = new State();
        state.Mode = mode; state.AirHeadHeight = airHead;
    }

    // Air crouching only removes the excess above the aerial pose's head height, leaving the camera at
    // its ground crouch height. When the jump apex is already lower than that target, the drop is zero.
    internal static float AirPoseDrop(PlayerMovement p)
    {
        if (p.IsGrounded || !States.TryGetValue(p, out var state) || !state.AirHeadHeight.HasValue) return 0;
        var head = p.PlayerInfo.HeadBone;
        // Head 1.5 above the feet against a target of 0.7 gives a drop of 0.8; a head already
        // below the target gives 0.
        return head ? Mathf.Max(0, head.position.y - p.transform.position.y - state.AirHeadHeight.Value) : 0;
    }

    // Ending the transition is enough for the rig; leaving the fixed air posture now yields to its
    // normal pose smoothing.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "UpdateIsGroundedAtAll")]
    static void ReleaseAirPoseOnLanding(PlayerMovement __instance, bool ___isGroundedAtAll)
    {
        if (___isGroundedAtAll && States.TryGetValue(__instance, out var state))
            state.AirHeadHeight = null;
    }

    /// <summary>
    /// The local player's stance comes from its own input, so only other players are set here,
    /// without moving their feet.
    /// </summary>
    internal static void ApplyRemote(PlayerMovement p, Stance mode)
    {
        if (p && !p.isLocalPlayer) Set(p, mode);
    }

    internal static void Clear()
    {
        // The keys are copied because Set removes entries while the loop runs. Only an airborne
        // local player that is otherwise able to crouch has its feet moved back down; anything
        // left over is then cleared.
        foreach (var p in new List<PlayerMovement>(States.Keys))
            if (p) Set(p, Stance.Standing, p.isLocalPlayer && !p.IsGrounded && Eligible(p)
                && p.DivingState == DivingState.None && !p.PlayerInfo.Rigidbody.isKinematic);
        States.Clear();
    }

    /// <summary>
    /// Tests whether the full standing capsule fits where the body would be after standing up.
    /// </summary>
    static bool CanStand(PlayerMovement p)
    {
        var capsule = p.UprightCollider;
        var source = Upright(p);
        var scale = p.GetEffectiveCharacterScale();
        var standing = source.Scale(scale);
        var center = capsule.transform.TransformPoint(standing.localCenter);
        // In the air the test capsule is lowered by half the standing height, matching where Set
        // moves the body on standing; on the ground the shift is 0.
        center += Vector3.up * CrouchGeometry.FootShift(CrouchGeometry.LowHeight(standing.height), standing.height, p.IsGrounded);
        // Half the distance between the two sphere centers of the capsule.
        var half = Vector3.up * Mathf.Max(0, standing.height * 0.5f - standing.radius);
        // Shrinking the radius slightly keeps surfaces that only touch the capsule from blocking.
        var radius = Mathf.Max(0.001f, standing.radius - 0.005f);
        var layer = capsule.gameObject.layer;
        var count = Physics.OverlapCapsuleNonAlloc(center - half, center + half, radius,
            Overlaps, ~capsule.excludeLayers, QueryTriggerInteraction.Ignore);
        if (count == Overlaps.Length) return false;
        for (var i = 0; i < count; ++i)
        {
            var hit = Overlaps[i];
            // Hits on the player's own body or children, and pairs set to ignore each other by
            // layer or per collider, do not block.
            if (hit.attachedRigidbody == p.PlayerInfo.Rigidbody || hit.transform.IsChildOf(p.transform)
                || Physics.GetIgnoreLayerCollision(layer, hit.gameObject.layer)
                || Physics.GetIgnoreCollision(capsule, hit)) continue;
            return false;
        }
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
    static void BeforePhysics(PlayerMovement __instance)
    {
        // Diving, kinematic or ineligible players are forced to stand without moving their feet.
        // While crouch is held, a grounded slide is left running unless a swing or item use turns
        // it into a crouch. Once crouch is released, the player stands if there is headroom;
        // otherwise it stays crouched, which also ends any slide.
        var p = __instance;
        if (!Plugin.MovementEnabled || !p.isLocalPlayer) return;
        if (!Eligible(p) || p.DivingState != DivingState.None || p.PlayerInfo.Rigidbody.isKinematic)
        {
            Set(p, Stance.Standing); return;
        }
        if (p.PlayerInfo.Input.IsHoldingWalk)
        {
            var golfer = p.PlayerInfo.AsGolfer;
            var inventory = p.PlayerInfo.Inventory;
            if (!p.IsGrounded || Mode(p) == Stance.Standing || golfer.IsSwinging || golfer.IsAimingSwing
                || golfer.IsChargingSwing || inventory.IsUsingItemAtAll || inventory.IsAimingItem)
                Set(p, Stance.Crouched, !p.IsGrounded);
        }
        else if (Mode(p) != Stance.Standing)
        {
            if (CanStand(p)) Set(p, Stance.Standing, !p.IsGrounded);
            else Set(p, Stance.Crouched);
        }
        // Stored after the stance update so that TrySlide and IsSlideTakeoff can spot a touchdown
        // later in the same tick.
        if (States.TryGetValue(p, out var state)) state.Landed = !p.IsGrounded;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "ApplyCharacterScale")]
    static void Rescale(PlayerMovement __instance)
    {
        // The game rescale restores full-size colliders, so a non-standing player is made low
        // again.
        if (Mode(__instance) != Stance.Standing) ApplyShape(__instance, true);
    }

    /// <summary>
    /// The Count check skips the component lookup when no one is crouched.
    /// </summary>
    static float ViewDrop(Transform subject) =>
        States.Count != 0 && subject && Mode(subject.GetComponent<PlayerMovement>()) != Stance.Standing
            ? Height(subject.GetComponent<PlayerMovement>()) * 0.5f : 0;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(OrbitCameraModule), "GetCurrentTargetTrackedPoint")]
    static void OrbitEye(OrbitCameraModule __instance, ref Vector3 __result) =>
        __result.y -= ViewDrop(__instance.Subject);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(FirstPersonCameraModule), "UpdateModule")]
    static void FirstPersonEye(FirstPersonCameraModule __instance) =>
        __instance.position.y -= ViewDrop(__instance.Viewer);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "TryDive")]
    static bool CanDive(PlayerMovement __instance, ref bool __result)
    {
        // Diving is refused while sliding, with the result forced to false.
        if (Mode(__instance) != Stance.Sliding) return true;
        __result = false; return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "Unground")]
    static void LeftGround(PlayerMovement __instance)
    {
        // Leaving the ground ends a slide but keeps the crouch.
        if (Mode(__instance) == Stance.Sliding) Set(__instance, Stance.Crouched);
    }

    /// <summary>
    /// Needs a tilted ground normal and travel with a downward component.
    /// </summary>
    static bool Downhill(Vector3 normal, Vector3 travel) =>
        normal.y < 0.994522f
        && Vector3.Dot(travel, Vector3.down) > 0.001f;

    /// <summary>
    /// Keeps the horizontal velocity and picks y so the result lies in the ground plane. With
    /// normal (0.6, 0.8, 0) and velocity (4, 0, 0), y is -2.4/0.8 = -3, giving (4, -3, 0).
    /// </summary>
    static Vector3 AlongGround(Vector3 velocity, Vector3 normal)
    {
        return new Vector3(velocity.x, -(normal.x * velocity.x + normal.z * velocity.z) / normal.y, velocity.z);
    }

    /// <summary>
    /// True while sliding, or on a touchdown with crouch held when the tuning allows a slide at the
    /// ground speed.
    /// </summary>
    internal static bool IsSlideTakeoff(PlayerMovement p)
    {
        if (!p.IsGrounded || !States.TryGetValue(p, out var state)) return false;
        if (state.Mode == Stance.Sliding) return true;
        if (!state.Landed || !p.PlayerInfo.Input.IsHoldingWalk || p.DivingState != DivingState.None
            || !Eligible(p) || !MovementPatch.CanApplyMovement(p)) return false;
        var normal = p.GroundData.normal.normalized;
        var travel = AlongGround(p.Velocity, normal);
        return Plugin.Tuning.CanStartSlide(travel.magnitude, Downhill(normal, travel));
    }

    static void BeginSlide(PlayerMovement p, bool landing)
    {
        Set(p, Stance.Sliding);
        var state = States[p];
        state.Elapsed = 0;
        // A slide that starts from a landing gets a longer grace.
        state.Grace = landing ? 0.75f : 0.6f;
    }

    // Captures, before the transition runs, whether a dive is landing while crouch is held.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
    static void CaptureLanding(PlayerMovement __instance, DivingState state, out bool __state)
    {
        var p = __instance;
        __state = Plugin.MovementEnabled && p.isLocalPlayer && state == DivingState.WaitingForGroundGrip
            && p.DivingState == DivingState.Diving && p.DiveType == DiveType.WaitingForGrip
            && Eligible(p) && p.PlayerInfo.Input.IsHoldingWalk;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
    static void FinishLanding(PlayerMovement __instance, bool __state)
    {
        // Velocity is taken relative to a moving ground body at the contact point and projected
        // onto the ground plane. Ground facing downward, too steep to stand on, or too slow for
        // the tuning does not start a slide.
        if (!__state) return;
        var p = __instance;
        var ground = p.GroundData;
        var relative = p.PlayerInfo.Rigidbody.linearVelocity;
        if (ground.hasRigidbody && ground.rigidbody) relative -= ground.rigidbody.GetPointVelocity(ground.point);
        var travel = Vector3.ProjectOnPlane(new Vector3(relative.x, 0, relative.z), ground.normal);
        var groundPitch = Vector3.Angle(Vector3.up, ground.normal);
        if (ground.normal.y <= 0 || groundPitch > GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold
            || !Plugin.Tuning.CanStartSlide(travel.magnitude, Downhill(ground.normal, travel))) return;
        BeginSlide(p, true);
        // End the dive at once so the landing turns straight into the slide.
        SetDiveState(p, DivingState.None);
    }

    internal static bool TrySlide(PlayerMovement p, Vector3 input, out Vector3 result)
    {
        // The result is the current velocity whenever this returns false. Starting or ending a
        // slide happens here. Steering turns the slope-aligned travel about the normal and scales
        // it by keep, and gravity is added along the slope. Retention then decays the speed over
        // Elapsed, and travelling downhill resets the decay.
        result = p.Velocity;
        if (!p.IsGrounded || !p.PlayerInfo.Input.IsHoldingWalk || !States.TryGetValue(p, out var state)) return false;
        var ground = p.GroundData;
        var normal = ground.normal.normalized;
        var travel = AlongGround(result, normal);
        // The vertical part not along the ground is set aside and added back at the end. With
        // velocity (4, 1, 0) and travel (4, -3, 0), it is 4.
        var clearance = result.y - travel.y;
        var downhill = Downhill(normal, travel);
        if (state.Mode != Stance.Sliding)
        {
            if (!Plugin.Tuning.CanStartSlide(travel.magnitude, downhill)) return false;
            BeginSlide(p, state.Landed);
        }
        else if (!downhill && travel.magnitude < Plugin.Tuning.SlideExit)
        {
            Set(p, Stance.Crouched); return false;
        }
        var time = Time.fixedDeltaTime;
        var inputOnSlope = Vector3.ProjectOnPlane(input, normal);
        if (inputOnSlope.sqrMagnitude > 0.0001f && travel.sqrMagnitude > 0.0001f)
        {
            var sideways = Vector3.SignedAngle(travel, inputOnSlope, normal);
            travel = Quaternion.AngleAxis(Plugin.Tuning.SteerSlide(sideways,
                Mathf.Clamp01(input.magnitude), time, out var keep), normal) * travel * keep;
        }
        travel += Vector3.ProjectOnPlane(Physics.gravity * GameManager.PlayerMovementSettings.BaseGravityFactor, normal) * time;
        if (Downhill(normal, travel)) { state.Grace = 0.6f; state.Elapsed = 0; }
        travel *= Plugin.Tuning.SlideRetention(state.Elapsed, state.Grace, time);
        state.Elapsed += time;
        result = travel + Vector3.up * clearance;
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "OnWillBeDestroyed")]
    static void Removed(PlayerMovement __instance) => States.Remove(__instance);
}
