using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SourceGolf;

/// <summary>
/// Press Jump within a window after a dash to leave it through the air, or once per airtime for a double
/// jump. Both are paid from a stamina that recharges up to two charges.
/// </summary>
[HarmonyPatch]
static class DashJump {
    /// <summary>
    /// Stamina is counted in charges; a jump needs one whole charge and spends one.
    /// </summary>
    internal const int Capacity = 2;

    /// <summary>
    /// The only stored stamina state is the time at which all charges are back; Stamina is derived
    /// from it and the current time.
    /// </summary>
    private static double fullAt;
    private static PlayerMovement owner;
    private static PlayerMovement doubleJumpUsedBy;   // cleared on landing so the air jump stays once per airtime.
    private static PlayerMovement itemEscapeUsedBy;
    private static Vector3 launchHeading;
    private static double dashStart;
    private static bool spent;
    private static readonly Action<PlayerMovement, DivingState> SetDiveState =
        AccessTools.MethodDelegate<Action<PlayerMovement, DivingState>>(AccessTools.Method(typeof(PlayerMovement), "SetDivingState"));

    // Charges available now, up to Capacity.
    internal static double Stamina => Plugin.Tuning.Charges(fullAt, Time.timeAsDouble, Capacity);

    internal static void ChangeRecharge(float seconds) {
        // Keeps the current charge and spreads the missing part over the new time per charge: with
        // 0.5 charges and 4 s, full comes 1.5 × 4 = 6 s from now.
        fullAt = Time.timeAsDouble + (Capacity - Stamina) * seconds;
    }

    // Each spend pushes the time of being full one recharge further out.
    private static void SpendSegment() { fullAt = Math.Max(Time.timeAsDouble, fullAt) + Plugin.Tuning.RechargeSeconds; }

    /// <summary>
    /// Only a local slide takeoff costs stamina; other ground jumps pass through untouched.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryTriggerJump))]
    private static bool BeforeGroundJump(PlayerMovement __instance, out bool __state, ref bool __result) {
        __state = Plugin.MovementEnabled && __instance.isLocalPlayer && CrouchSlide.IsSlideTakeoff(__instance);
        if (!__state || Stamina >= 1) {
            return true;
        }
        // Without a whole charge the slide takeoff is refused, and the caller sees that no jump
        // happened.
        __result = false;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryTriggerJump))]
    private static void AfterGroundJump(bool __state, bool __result) {
        // Pay only when the jump actually fired, so a refused jump keeps its charge.
        if (__state && __result) {
            SpendSegment();
        }
    }

    /// <summary>
    /// Drops only the dash window; the air-jump flags stay until ground contact.
    /// </summary>
    internal static void ResetDive() {
        owner = null;
        spent = false;
    }

    /// <summary>
    /// Full reset on respawn: window, both air-jump flags and stamina.
    /// </summary>
    internal static void Refill() {
        ResetDive();
        doubleJumpUsedBy = null;
        itemEscapeUsedBy = null;
        fullAt = 0;
    }

    // Remembers the horizontal speed before a dash that starts from no dive at all.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerInput), "Dive")]
    private static void BeforeDive(PlayerInfo ___playerInfo, out float? __state) {
        // A null state tells the postfix to leave this dive alone.
        __state = null;
        if (!Plugin.MovementEnabled || !___playerInfo.isLocalPlayer || ___playerInfo.Movement.DivingState != DivingState.None) {
            return;
        }
        Vector3 vel = ___playerInfo.Rigidbody.linearVelocity;
        __state = new Vector2(vel.x, vel.z).magnitude;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerInput), "Dive")]
    private static void AfterDive(PlayerInfo ___playerInfo, InputAction.CallbackContext context, float? __state) {
        if (__state == null) {
            return;
        }
        PlayerMovement m = ___playerInfo.Movement;
        // Only a plain dash gets the carried speed and a jump window; item dives have no window.
        if (m.DivingState != DivingState.Diving || m.DiveType != DiveType.None) {
            return;
        }

        Rigidbody rb = ___playerInfo.Rigidbody;
        Vector3 vel = rb.linearVelocity;
        Vector3 carried = vel;
        Plugin.Tuning.CarryDashSpeed(__state.Value, ref carried.x, ref carried.z);
        // Assign only when the carry changed something.
        if (carried.x != vel.x || carried.z != vel.z) {
            rb.linearVelocity = carried;
        }
        // The input timestamp is on the same clock as the press time that CanExitDive checks
        // against dashStart.
        ArmDive(m, context.time);
    }

    // Leaving a golf cart by hand starts a dive without the dive input, so the window is armed here too.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.InformLocalPlayerExitedGolfCart))]
    private static void AfterCartExit(PlayerMovement __instance, GolfCartExitType exitType) {
        if (exitType == GolfCartExitType.Manual
            && Plugin.MovementEnabled
            && __instance.isLocalPlayer
            && __instance.DivingState == DivingState.Diving
            && __instance.DiveType == DiveType.None) {
            ArmDive(__instance, InputState.currentTime);
        }
    }

    private static void ArmDive(PlayerMovement player, double start) {
        // Re-arming here would give a second exit from the same dive before landing.
        if (owner == player && spent) {
            // The window of this player's dive is already used.
            return;
        }
        owner = player;
        spent = false;
        dashStart = start;
        // A normalized vector is either unit length or zero, so the 0.5 test only catches a launch
        // from rest.
        launchHeading = Vector3.ProjectOnPlane(player.PlayerInfo.Rigidbody.linearVelocity, Vector3.up).normalized;
        // Launched from rest there is no heading; use the player's yaw instead.
        if (launchHeading.sqrMagnitude < 0.5f) {
            launchHeading = Quaternion.Euler(0f, player.Yaw, 0f) * Vector3.forward;
        }
    }

    // No new dash once the window has been spent, until landing.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryDive))]
    private static bool AllowRegularDash(PlayerMovement __instance, ref bool __result) {
        // While the owner's window is spent, no new dash is allowed until landing clears it.
        if (!spent || __instance != owner || !Plugin.MovementEnabled) {
            return true;
        }
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryDiveInternal))]
    private static bool AllowDiveAfterItemEscape(PlayerMovement __instance, DiveType type, ref bool __result) {
        // && binds before ||, so only None and Item dives are refused after an item escape; any
        // other type passes.
        if (__instance != itemEscapeUsedBy || !Plugin.MovementEnabled || type != DiveType.None && type != DiveType.Item) {
            return true;
        }
        __result = false;
        return false;
    }

    // True when a jump press may leave the current dive through the air.
    internal static bool CanExitDive(PlayerMovement player, double pressTime) {
        if (!player || !player.isLocalPlayer || player.DivingState != DivingState.Diving) {
            return false;
        }
        if (!CanSpendOnAirJump(player)) {
            return false;
        }
        // Item and elephant gun dives can be left at any point of the dive; a plain dash only
        // inside its window.
        if (player.DiveType == DiveType.Item || player.DiveType.IsElephantGunDive()) {
            return true;
        }
        return player.DiveType == DiveType.None && player == owner && !spent && Plugin.Tuning.InJumpWindow(dashStart, pressTime);
    }

    private static bool CanSpendOnAirJump(PlayerMovement player) {
        PlayerInfo info = player.PlayerInfo;
        // An item escape blocks every air jump until ground contact, as does a stamina below one
        // charge.
        return Plugin.MovementEnabled && player != itemEscapeUsedBy && Stamina >= 1 && !player.IsGrounded
            && !player.IsRespawningOrDrowning && !player.IsKnockedOutOrRecovering && player.IsVisible && !info.Rigidbody.isKinematic
            && !info.ActiveGolfCartSeat.IsValid() && !info.AsGolfer.IsMatchResolved && !info.AsSpectator.IsSpectating
            && info.AsHittable.FrozenState != FrozenState.WaterDrown && PlayerInput.Controls.Gameplay.Jump.enabled;
    }

    // Not while diving, wading, swinging or using an item.
    private static bool CanDoubleJump(PlayerMovement player) {
        // The double jump is once per airtime and never from inside a dive.
        if (player == doubleJumpUsedBy || player.DivingState != DivingState.None || player.IsWadingInWater ||
            !CanSpendOnAirJump(player) || !MovementPatch.CanMove(player)) {
            return false;
        }
        PlayerInfo info = player.PlayerInfo;
        return !info.AsGolfer.IsAimingSwing && !info.AsGolfer.IsChargingSwing && !info.AsGolfer.IsSwinging &&
               !info.Inventory.IsAimingItem && !info.Inventory.IsUsingItemAtAll;
    }

    // Consumes the buffered press so no native jump path can resume.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ConditionalInputBuffer), nameof(ConditionalInputBuffer.Activate))]
    private static bool OnPress(ConditionalInputBuffer __instance, InputAction.CallbackContext context) {
        if (context.action != PlayerInput.Controls.Gameplay.Jump || !Plugin.MovementEnabled) {
            return true;
        }
        PlayerMovement player = GameManager.LocalPlayerMovement;
        if (!player) {
            return true;
        }
        bool exit = CanExitDive(player, context.time);
        // Otherwise the native buffered jump goes ahead unchanged.
        if (!exit && !CanDoubleJump(player)) {
            return true;
        }

        PlayerInfo info = player.PlayerInfo;
        Vector3 motion = info.Rigidbody.linearVelocity;
        // The jump speed of the current form.
        float up = info.IsInJumboBurgerGiantForm ? GameManager.ItemSettings.JumboBurgerGiantFormJumpUpwardsSpeed : GameManager.PlayerMovementSettings.JumpUpwardsSpeed;
        __instance.Cancel();
        if (exit) {
            bool model = player.DiveType != DiveType.None;
            if (model) {
                // Each escape type keeps its own share of the flight speed.
                float retained = player.DiveType.IsElephantGunDive() ? Plugin.Tuning.RifleEscapeSpeedRetention : Plugin.Tuning.RocketEscapeSpeedRetention;
                MovementTuning.ApplyItemEscape(ref motion.x, ref motion.y, ref motion.z, up, retained);
            } else {
                Vector3 carried = Vector3.ProjectOnPlane(motion, Vector3.up);
                // Below 0.01 m/s horizontally there is no usable direction, so the heading taken
                // when the dive was armed is used.
                Vector3 heading = carried.sqrMagnitude > 0.0001f ? carried.normalized : launchHeading;
                motion += heading * Plugin.Tuning.JumpBoost;
                // Downward speed is discarded first, so leaving a falling dash still rises at the
                // full jump speed.
                motion.y = Mathf.Max(0, motion.y) + up;
            }
            info.Rigidbody.linearVelocity = motion;
            PlayerMovement restore = doubleJumpUsedBy;   // SetDivingState(None) below clears the shared once-per-airtime flag
            SetDiveState(player, DivingState.None);
            player.Unground(false);
            // Putting it back keeps an earlier double jump counted for this airtime.
            doubleJumpUsedBy = restore;
            if (model) {
                // The item dive ends here; the escape flag then blocks dives and air jumps until
                // ground contact.
                player.NetworkdiveType = DiveType.None;
                itemEscapeUsedBy = player;
            } else {
                // The window is marked used, which blocks a new dash and a second exit until
                // landing.
                spent = true;
                owner = player;
            }
        } else {
            doubleJumpUsedBy = player;
            motion.y = Plugin.Tuning.DoubleJumpSpeed(motion.y, up);
            info.Rigidbody.linearVelocity = motion;
        }
        // Every air jump, exit or double, costs one charge.
        SpendSegment();
        // 0.04 is 0.2 m/s squared: faster than that horizontally plays the directional jump.
        info.AnimatorIo.BeginJump(exit || motion.x * motion.x + motion.z * motion.z > 0.04f ? JumpType.Directional : JumpType.Standing);
        // The double jump flips, locally and on the other clients.
        if (!exit) {
            TravelAnimation.RequestFlip(player);
            StanceNetwork.SendDoubleJumpFlip(player);
        }
        info.PlayerAudio.PlayJumpForAllClients(info.IsInJumboBurgerGiantForm);
        return false;
    }

    // Any ground contact re-arms the air jumps.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateIsGroundedAtAll))]
    private static void OnGroundContact(PlayerMovement __instance, bool ___isGroundedAtAll) {
        if (___isGroundedAtAll) {
            RearmAirJumps(__instance);
        }
    }

    private static void RearmAirJumps(PlayerMovement player) {
        if (player == doubleJumpUsedBy) {
            doubleJumpUsedBy = null;
        }
        if (player == itemEscapeUsedBy) {
            itemEscapeUsedBy = null;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
    private static void EndDive(PlayerMovement __instance, DivingState state) {
        // A dive ending without its window used drops the window; a spent window lasts until
        // landing.
        if (__instance == owner && !spent && state != DivingState.Diving) {
            ResetDive();
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateGroundingState))]
    private static void OnFooting(PlayerMovement __instance, bool suppressLandingAnimation) {
        // A landing with its animation suppressed does not count, so the spent window stays.
        if (spent && __instance == owner && !suppressLandingAnimation && __instance.IsGrounded && __instance.DivingState == DivingState.None) {
            ResetDive();
        }
    }

    // Taking off straight from the ground counts as a landing for the air jumps and the spent window.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Unground))]
    private static void OnImmediateTakeoff(PlayerMovement __instance) {
        // This is a prefix, so IsGrounded still holds the state from before the takeoff.
        if (__instance.IsGrounded) {
            RearmAirJumps(__instance);

            if (spent && __instance == owner && __instance.DivingState == DivingState.None) {
                ResetDive();
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.NetworkrespawnState), MethodType.Setter)]
    private static void OnRespawn(PlayerMovement __instance, RespawnState value) {
        if (__instance.isLocalPlayer && value == RespawnState.WaitingToRespawn) {
            Refill();
        }
    }
}

/// <summary>
/// Steers the horizontal velocity of an airborne dive: regular and rocket dives by the camera's yaw,
/// elephant gun dives by the move stick.
/// </summary>
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateDivingState))]
static class DiveSteering {
    internal static bool UsesLook(DiveType type) {
        return type == DiveType.None || type == DiveType.Item;
    }

    private static void Postfix(PlayerMovement __instance) {
        PlayerMovement player = __instance;
        if (!Plugin.MovementEnabled
            || !player.isLocalPlayer
            || player.DivingState != DivingState.Diving
            || player.IsGrounded
            || player.IsRespawningOrDrowning
            || player.IsKnockedOutOrRecovering
            || !player.IsVisible
            || player.IsWadingInWater) {
            return;
        }
        PlayerInfo info = player.PlayerInfo;
        if (info.Rigidbody.isKinematic
            || info.ActiveGolfCartSeat.IsValid()
            || info.AsSpectator.IsSpectating
            || info.AsGolfer.IsMatchResolved
            || info.AsHittable.FrozenState == FrozenState.WaterDrown) {
            return;
        }

        if (UsesLook(player.DiveType)) {
            // Consumed before the yaw check so collected yaw never carries over to a later step.
            float look = DiveLook.Consume(player);

            if (MovementPatch.TryGetYaw(out float cameraYaw, true)) {
                FreeLook.GetHeading(player, cameraYaw, out bool hold);
                if (!hold && look != 0) {
                    // Turn the flight by the yaw collected this step, unless free look holds it
                    info.Rigidbody.linearVelocity = Quaternion.AngleAxis(look, Vector3.up) * info.Rigidbody.linearVelocity;
                }
            }
            return;
        }
        if (!player.DiveType.IsElephantGunDive()) {
            return;
        }
        float turn = Plugin.Tuning.RifleTurn;
        GameControls.GameplayActions actions = PlayerInput.Controls.Gameplay;
        InputAction move = actions.Move;
        // A turn rate of zero or less disables elephant gun steering.
        if (turn <= 0 || !move.enabled || !MovementPatch.TryGetYaw(out float rifleYaw, true)) {
            return;
        }
        rifleYaw = FreeLook.GetHeading(player, rifleYaw, out _);

        // The move stick, relative to the camera, picks the heading to turn toward
        Vector2 stick = move.ReadValue<Vector2>();
        float magnitude = Mathf.Clamp01(stick.magnitude);
        if (magnitude <= 0.001f) {
            return;
        }
        Vector3 vel = info.Rigidbody.linearVelocity;
        Vector2 horizontal = new Vector2(vel.x, vel.z);
        float speed = horizontal.magnitude;
        // Atan2(x, y) measures clockwise from +z like the velocity yaw below: stick (1, 0) is 90°
        // right of the camera.
        float target = rifleYaw + Mathf.Atan2(stick.x, stick.y) * Mathf.Rad2Deg;
        // From rest the flight starts already on the target heading.
        float current = speed > 0.001f ? Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg : target;
        // Degrees per second scaled by deflection: 180 at half deflection with a 0.02 s step
        // allows 1.8°.
        float maxTurn = turn * magnitude * Time.fixedDeltaTime;
        float next = Mathf.MoveTowardsAngle(current, target, maxTurn);

        // Below walking speed the stick also builds speed, the more so the closer the flight already points to it
        float walkSpeed = GameManager.PlayerMovementSettings.DefaultMoveSpeed;
        // Cosine of the remaining gap: 0 at 90° or more off, 0.5 at 60°, so speed only builds
        // while roughly facing the target.
        float improving = Mathf.Clamp01(Mathf.Cos((target - next) * Mathf.Deg2Rad));
        if (speed < walkSpeed * magnitude) {
            // Gain per step is walkSpeed times maxTurn in radians, times improving: 5 × 0.0314 × 1
            // ≈ 0.16 m/s at 1.8°.
            speed = Mathf.MoveTowards(speed, walkSpeed * magnitude, walkSpeed * maxTurn * Mathf.Deg2Rad * improving);
        }
        // Only the horizontal parts are rebuilt; vertical speed is left as it is.
        vel.x = Mathf.Sin(next * Mathf.Deg2Rad) * speed;
        vel.z = Mathf.Cos(next * Mathf.Deg2Rad) * speed;
        info.Rigidbody.linearVelocity = vel;
    }
}

/// <summary>
/// Collects the mouse yaw during a regular or rocket dive, scaled and capped, for DiveSteering to turn
/// the flight by.
/// </summary>
[HarmonyPatch]
static class DiveLook {
    /// <summary>
    /// Which dive and camera the pending yaw belongs to.
    /// </summary>
    private static PlayerMovement owner;
    private static CameraModule camera;
    private static DiveType type;
    private static double started;
    private static float pending;

    // The override falls back to base.Rotate, and patching that as well would apply it twice.
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(OrbitCameraModule), nameof(OrbitCameraModule.Rotate));
        yield return AccessTools.Method(typeof(FirstPersonCameraModule), nameof(FirstPersonCameraModule.Rotate));
    }

    private static void Postfix(CameraModule __instance, Vector2 axis, float ___axisSensitivity) {
        // Transitions feed in through the same call and are not the local player's steering
        if (!Plugin.MovementEnabled || CameraModuleController.IsTransitioning || __instance != CameraModuleController.CurrentModule) {
            return;
        }
        PlayerMovement player = GameManager.LocalPlayerMovement;
        if (!player || player.DivingState != DivingState.Diving || !DiveSteering.UsesLook(player.DiveType)) {
            return;
        }
        // Nothing is collected while free look is held, and a new dive or camera starts from zero.
        bool hold = FreeLook.IsHeld;
        if (!Matches(player) | hold) {
            pending = 0;
        }
        owner = player;
        camera = __instance;
        type = player.DiveType;
        started = player.DivingStateTimestamp;
        if (hold) {
            return;
        }

        bool rocket = type == DiveType.Item;
        // The cap is in degrees per frame: 90°/s at 0.016 s allows 1.44°.
        float cap = (rocket ? Plugin.Tuning.RocketTurn : Plugin.Tuning.DashTurn) * Time.deltaTime;
        float percent = rocket ? Plugin.Tuning.RocketLookPercent : Plugin.Tuning.DashLookPercent;
        // Example: axis 10, sensitivity 0.1 and 50 percent give 0.5°.
        float yaw = axis.x * ___axisSensitivity * (percent / 100f);
        pending += Mathf.Clamp(yaw, -cap, cap);
    }

    private static bool Matches(PlayerMovement player) {
        // The timestamp tells a new dive of the same type apart.
        return owner == player && camera == CameraModuleController.CurrentModule && type == player.DiveType && started == player.DivingStateTimestamp;
    }

    internal static float Consume(PlayerMovement player) {
        // Cleared even when it doesn't match, so a stale amount is never applied later.
        float look = Matches(player) ? pending : 0;
        pending = 0;
        return look;
    }
}
