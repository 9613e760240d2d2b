/*
 * Adds stamina-gated air moves to the game's own movement through Harmony patches: a double jump,
 * a jump out of a dive, a crouch double-tap down-dash, and a stamina cost on slide takeoffs from
 * the ground. Stamina lives in one shared StaminaPool, which is read and spent against
 * Time.timeAsDouble and the configured recharge seconds, and which is paused while the local
 * player is frozen. Static fields record which player has used each once-per-airtime move, and
 * ground contact, takeoff from ground, respawn and cart entry clear them. A normal dive is armed
 * when it starts, from the dive input or a cart exit, recording its start time, run speed and
 * heading; the jump handler later reads these to decide whether a dive exit is allowed and how
 * much speed it adds.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace SourceGolf;
[HarmonyPatch]
internal static class DashJump {
    /// <summary>
    /// Each of the last four fields names the player who has used that move since last touching
    /// ground, and null means it is free. owner is the player whose normal dive is armed.
    /// </summary>
    private static PlayerMovement owner, doubleJumpUsedBy, downDashUsedBy, itemEscapeUsedBy, jumpedFromPad;
    /// <summary>
    /// Flat unit heading captured by ArmDive, used as the exit direction when the dive has no
    /// horizontal speed left.
    /// </summary>
    private static Vector3 launchHeading;
    /// <summary>
    /// Input-clock time the armed dive started; the exit jump window is measured from it.
    /// </summary>
    private static double dashStart;
    /// <summary>
    /// diveRunSpeed is the run speed with match and item multipliers at arm time. ordinaryWeight
    /// sets how hard SlowOrdinaryDive damps the dive, and 0 turns damping off. unobstructedSpeed
    /// starts at the launch speed and is decayed by the same factors as the body, so hits that slow
    /// the body do not lower it.
    /// </summary>
    private static float diveRunSpeed, ordinaryWeight, unobstructedSpeed;
    /// <summary>
    /// True once the armed dive has been left with a jump; while set, that player's further dives
    /// are refused and the dive is not re-armed.
    /// </summary>
    private static bool spent;
    /// <summary>
    /// First crouch press of a possible double-tap, stored as the player and the press time.
    /// </summary>
    private static PlayerMovement firstCrouchPlayer;
    private static double firstCrouchTime;
    private static readonly StaminaPool Pool = new StaminaPool();
    /// <summary>
    /// Delegate to the game's private SetDivingState, so an exit ends the dive through the game's
    /// own state change.
    /// </summary>
    private static readonly Action<PlayerMovement, DivingState> SetDiveState =
        AccessTools.MethodDelegate<Action<PlayerMovement, DivingState>>(
            AccessTools.Method(typeof(PlayerMovement), "SetDivingState"));

    /// <summary>
    /// Regular stamina is asked of the pool at the current time with the configured recharge
    /// seconds; reward stamina is a separate reserve, and their sum is what every gate compares
    /// with 1.
    /// </summary>
    internal static double RegularStamina => Pool.Regular(Time.timeAsDouble, Plugin.Tuning.RechargeSeconds);
    internal static double RewardStamina => Pool.Reserve;
    internal static double Stamina => RegularStamina + RewardStamina;
    internal static void ChangeRecharge(float seconds) => Pool.ChangeRecharge(Time.timeAsDouble, Plugin.Tuning.RechargeSeconds, seconds);
    internal static void RewardKnockout() =>
        Pool.RewardKnockout(Time.timeAsDouble, Plugin.Tuning.RechargeSeconds);
    internal static void RewardChipIn() => Pool.FillReserve();
    /// <summary>
    /// The air moves and the slide takeoff ignore the result because they checked Stamina &gt;= 1
    /// first; the down-dash uses it as its gate.
    /// </summary>
    private static bool Spend(double cost) =>
        Pool.TrySpend(cost, Time.timeAsDouble, Plugin.Tuning.RechargeSeconds);

    /// <summary>
    /// Only a local player's slide takeoff is intercepted. The prefix reports the jump as not
    /// triggered and skips the original when stamina is below 1 or the upright body would not fit
    /// with the slide's landing lift.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), "TryTriggerJump")]
    private static bool BeforeGroundJump(PlayerMovement __instance,
        out (bool slide, float lift) __state, ref bool __result) {
        // An out parameter must be set on every path; default leaves slide false, so the postfix
        // does nothing for ordinary jumps.
        __state = default;
        __state.slide = Plugin.MovementEnabled && __instance.isLocalPlayer
            && CrouchSlide.IsSlideTakeoff(__instance, out __state.lift);
        // Exhaustion cancels both effects of the press: the game's landing boost must
        // not move the velocity the blocked slide left untouched.
        if (!__state.slide || (Stamina >= 1d
            && CrouchSlide.FitsUpright(__instance, true, false, __state.lift))) {
            return true;
        }
        __result = false;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "TryTriggerJump")]
    private static void AfterGroundJump(PlayerMovement __instance,
        (bool slide, float lift) __state, bool __result) {
        // A plain jump, or a slide takeoff the original refused, gets no lift and costs nothing.
        if (!__state.slide || !__result) return;
        CrouchSlide.ApplyLandingLift(__instance, __state.lift);
        Spend(1);
    }

    internal static bool HasJumpedFromPad(PlayerMovement player) => jumpedFromPad == player;

    /// <summary>
    /// Leaves heading, timing and run speed as they are, since ArmDive overwrites all of them
    /// before they are read again.
    /// </summary>
    internal static void ResetDive() {
        owner = null; spent = false; ordinaryWeight = 0;
    }
    internal static void ClearCrouchTap() => firstCrouchPlayer = null;

    /// <summary>
    /// After clearing the moves and the pool, the pause is set again from the local player's frozen
    /// state, if a local player exists.
    /// </summary>
    internal static void ResetSession() {
        ResetMovement();
        Pool.ResetSession();
        PlayerMovement local = GameManager.LocalPlayerMovement;
        if (local) SyncFrozenState(local);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "OnLocalPlayerFrozenStateChanged")]
    private static void SyncFrozenState(PlayerMovement __instance) {
        if (__instance.isLocalPlayer) {
            Pool.SetPaused(__instance.PlayerInfo.AsHittable.FrozenState == FrozenState.Frozen,
                Time.timeAsDouble);
        }
    }
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "OnStartLocalPlayer")]
    private static void OnLocalSpawn(PlayerMovement __instance) => SyncFrozenState(__instance);
    private static void ResetMovement() {
        ResetDive(); ClearCrouchTap();
        doubleJumpUsedBy = downDashUsedBy = itemEscapeUsedBy = jumpedFromPad = null;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerInput), "OnStartLocalPlayer")]
    private static void ListenForCrouch() => GameplayBindings.Crouch.started += OnCrouchPress;

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerInput), "OnStopLocalPlayer")]
    private static void StopListeningForCrouch() {
        // Unpausing before unsubscribing means a freeze held when the local player stops cannot
        // leave recharge paused.
        Pool.SetPaused(false, Time.timeAsDouble);
        GameplayBindings.Crouch.started -= OnCrouchPress;
        ClearCrouchTap();
    }

    /// <summary>
    /// The down-dash needs two crouch presses in the air by the same player. Any disqualifying
    /// state clears the stored first press, so two taps cannot pair across it.
    /// </summary>
    private static void OnCrouchPress(InputAction.CallbackContext context) {
        PlayerInfo info = GameManager.LocalPlayerInfo;
        if (!info || !info.isLocalPlayer) return;
        PlayerMovement m = info.Movement;
        if (!Plugin.MovementEnabled || m.IsGrounded || m.DivingState != DivingState.NotActive
            || !m.IsVisible || info.ActiveGolfCartSeat.IsValid() || info.AsSpectator.IsSpectating
            || info.AsGolfer.IsMatchResolved || info.AsHittable.FrozenState == FrozenState.Frozen
            || m.IsRespawningOrDrowning || m.IsWadingInWater || m.IsKnockedOutOrRecovering
            || info.Rigidbody.isKinematic || downDashUsedBy == m) {
            ClearCrouchTap();
            return;
        }
        // A press by another player, earlier than the stored one, or more than 0.25 s after it
        // becomes the new first tap. For example, taps at 10.00 and 10.20 trigger, while a second
        // tap at 10.30 only replaces the first.
        if (firstCrouchPlayer != m
            || context.time < firstCrouchTime || context.time > firstCrouchTime + 0.25) {
            firstCrouchPlayer = m; firstCrouchTime = context.time; return;
        }
        // Cleared before spending, so a failed spend still needs two fresh presses.
        ClearCrouchTap();
        if (!Spend(0.5)) return;
        // Marked only after a successful spend; the gate above then refuses further down-dashes
        // until ground contact clears the mark.
        downDashUsedBy = m;
        Rigidbody rb = info.Rigidbody; Vector3 v = rb.linearVelocity;
        // Only vertical velocity changes, mapped from its current value by DownDashSpeed.
        v.y = MovementTuning.DownDashSpeed(v.y); rb.linearVelocity = v;
        Vector3 origin = rb.worldCenterOfMass;
        // Sent to other clients and played locally at the body's center of mass.
        StanceNetwork.SendEffect(m, MovementEffect.DownDash, origin);
        DownDashEffect.Play(origin);
    }

    /// <summary>
    /// Records the pre-dive horizontal speed and whether the player is in pad flight or a
    /// spring-boots jump. __state stays null when the mod is off, the player is not local or a dive
    /// is already running, and the postfix then does nothing.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerInput), "Dive")]
    private static void BeforeDive(PlayerInfo ___playerInfo, out (float speed, bool pad, bool spring)? __state) {
        __state = null;
        if (!Plugin.MovementEnabled || !___playerInfo.isLocalPlayer
            || ___playerInfo.Movement.DivingState != DivingState.NotActive) return;
        Vector3 v = ___playerInfo.Rigidbody.linearVelocity;
        PlayerMovement m = ___playerInfo.Movement;
        __state = (new Vector2(v.x, v.z).magnitude,
            MovementPatch.IsPadFlight(m), m.IsInSpringBootsJump);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerInput), "Dive")]
    private static void AfterDive(PlayerInfo ___playerInfo,
        InputAction.CallbackContext context, (float speed, bool pad, bool spring)? __state) {
        if (__state == null) return;
        PlayerMovement m = ___playerInfo.Movement;
        // Only a normal dive that the original actually started is armed and reshaped.
        if (m.DivingState != DivingState.ActiveAndControllable || m.DiveType != DiveType.Normal) {
            return;
        }
        Rigidbody rb = ___playerInfo.Rigidbody;
        Vector3 before = rb.linearVelocity, d = before;
        // Armed before the velocity changes, so the captured heading is the game's own dive
        // direction.
        ArmDive(m, context.time);
        MovementTuning t = Plugin.Tuning;
        var incoming = __state.Value;
        // Launch scaling is used only for an unboosted dive at SpeedLevel 1: no pad, spring boots,
        // giant form, invisibility, coffee or melting.
        if (!incoming.pad && !incoming.spring && !___playerInfo.IsInJumboBurgerGiantForm
            && !___playerInfo.IsSmokeBombInvisibilityActive
            && !___playerInfo.Movement.StatusEffects.HasEffect(StatusEffect.CoffeeSpeedup)
            && ___playerInfo.AsHittable.FrozenState != FrozenState.Melting
            && Mathf.Approximately(MatchSetupRules.GetValue(MatchSetupRules.Rule.SpeedLevel), 1f)) {
            float run = new Vector2(d.x, d.z).magnitude;
            if (run > 0f) {
                // The horizontal launch is rescaled to DiveLaunch when the dive will be damped, or
                // when the game's dive is slower than DiveLaunch. For example, a run of 8 with
                // DiveLaunch 12 gives a scale of 1.5.
                ordinaryWeight = t.OrdinaryWeight(incoming.speed, run);
                if (ordinaryWeight > 0f || t.DiveLaunch > run) {
                    float scale = t.DiveLaunch / run;
                    d.x *= scale; d.z *= scale;
                }
            }
        }
        // After the scale: the keep is measured against the run, not the launch it replaces.
        t.CarryDashSpeed(incoming.speed, ref d.x, ref d.z);
        // The pad-flight cap of 40 horizontal units per second applies after every other
        // adjustment.
        if (incoming.pad) d = CapPadHorizontalSpeed(d);
        // Velocity is written back only when x or z changed.
        if (d.x != before.x || d.z != before.z) rb.linearVelocity = d;
        unobstructedSpeed = new Vector2(d.x, d.z).magnitude;
    }

    /// <summary>
    /// Each physics step of the armed, weighted normal dive scales horizontal velocity by
    /// exp(-DiveDecay × weight × dt) and leaves vertical speed alone. For example, decay 2, weight
    /// 0.5 and dt 0.02 keep exp(-0.02), about 0.980, of it per step.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "UpdateDivingState")]
    private static void SlowOrdinaryDive(PlayerMovement __instance) {
        if (ordinaryWeight <= 0f || owner != __instance || !Plugin.MovementEnabled
            || __instance.DiveType != DiveType.Normal
            || __instance.DivingState != DivingState.ActiveAndControllable) return;
        Rigidbody rb = __instance.PlayerInfo.Rigidbody;
        float dt = Time.fixedDeltaTime;
        float kept = Mathf.Exp(-Plugin.Tuning.DiveDecay * ordinaryWeight * dt);
        Vector3 v = rb.linearVelocity;
        rb.linearVelocity = new Vector3(v.x * kept, v.y, v.z * kept);
        // unobstructedSpeed also takes the game's diving linear damping as a per-step factor of 1
        // - damping × dt, floored at 0.
        float linearKept = Mathf.Max(0f, 1f - GameManager.PlayerMovementSettings
            .DivingAirLinearDamping * dt);
        unobstructedSpeed *= kept * linearKept;
    }

    private static Vector3 CapPadHorizontalSpeed(Vector3 v) {
        Vector2 clamped = Vector2.ClampMagnitude(new Vector2(v.x, v.z), 40f);
        return new Vector3(clamped.x, v.y, clamped.y);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "InformEnteredGolfCart")]
    private static void AfterCartEntry(PlayerMovement __instance) {
        if (Plugin.MovementEnabled && __instance.isLocalPlayer) ResetMovement();
    }

    // Leaving a golf cart is another way into a dive.
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.InformLocalPlayerExitedGolfCart))]
    private static void AfterCartExit(PlayerMovement __instance, GolfCartExitType exitType) {
        if (exitType == GolfCartExitType.UserInteracted && Plugin.MovementEnabled
            && __instance.isLocalPlayer && __instance.DivingState == DivingState.ActiveAndControllable
            && __instance.DiveType == DiveType.Normal) {
            // A cart exit has no input context, so InputState.currentTime gives a start on the
            // same clock as context.time.
            ArmDive(__instance, InputState.currentTime);
        }
    }

    /// <summary>
    /// Records the dive that an exit jump may later leave. A dive already spent by this player is
    /// not re-armed, so diving again before landing cannot grant a second exit.
    /// </summary>
    private static void ArmDive(PlayerMovement player, double start) {
        if (owner == player && spent) return;
        owner = player; spent = false; ordinaryWeight = 0;
        dashStart = start;
        PlayerMovementSettings settings = GameManager.PlayerMovementSettings;
        ItemSettings items = GameManager.ItemSettings;
        PlayerInfo info = player.PlayerInfo;
        // Default move speed times the SpeedLevel rule, then times each active boost factor,
        // matching the modifiers the dive may carry.
        diveRunSpeed = settings.DefaultMoveSpeed
            * MatchSetupRules.GetValue(MatchSetupRules.Rule.SpeedLevel);
        if (info.IsInJumboBurgerGiantForm)
            diveRunSpeed *= items.JumboBurgerGiantFormSpeedBoostFactor;
        if (info.IsSmokeBombInvisibilityActive)
            diveRunSpeed *= items.SmokeBombSpeedBoostFactor;
        if (player.StatusEffects.HasEffect(StatusEffect.CoffeeSpeedup))
            diveRunSpeed *= settings.SpeedBoostSpeedFactor;
        if (info.AsHittable.FrozenState == FrozenState.Melting)
            diveRunSpeed *= items.FreezeBombChillMovementSpeedFactor;
        // A zero flat velocity normalizes to zero length and fails the 0.5 check, so the heading
        // falls back to the player's yaw.
        launchHeading = Vector3.ProjectOnPlane(player.PlayerInfo.Rigidbody.linearVelocity,
            Vector3.up).normalized;
        if (launchHeading.sqrMagnitude < 0.5f) {
            launchHeading = Quaternion.Euler(0f, player.Yaw, 0f) * Vector3.forward;
        }
    }

    /// <summary>
    /// After the armed dive has been spent with a jump, that player's dives fail until ResetDive
    /// runs.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), "TryDive")]
    private static bool AllowRegularDash(PlayerMovement __instance, ref bool __result) {
        if (spent && __instance == owner && Plugin.MovementEnabled) { __result = false; return false; }
        return true;
    }

    /// <summary>
    /// After an item-dive escape, normal and rocket dives are refused until ground contact clears
    /// the mark.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), "TryDiveInternal")]
    private static bool AllowDiveAfterItemEscape(PlayerMovement __instance, DiveType type, ref bool __result) {
        if (__instance != itemEscapeUsedBy || !Plugin.MovementEnabled || (type != DiveType.Normal && type != DiveType.Rocket)) return true;
        __result = false; return false;
    }

    internal static bool CanExitDive(PlayerMovement player, double pressTime) =>
        CanRequestDiveExit(player, pressTime) && CrouchSlide.FitsUpright(player, false, false, 0f);

    /// <summary>
    /// Rocket and elephant-gun dives can be left whenever an air jump could be paid for. A normal
    /// dive can be left only when it is the armed, unspent dive and the press falls in the tuning's
    /// jump window after dashStart.
    /// </summary>
    private static bool CanRequestDiveExit(PlayerMovement player, double pressTime) {
        if (!player || !player.isLocalPlayer || player.DivingState != DivingState.ActiveAndControllable
            || !CanSpendOnAirJump(player)) return false;
        if (player.DiveType == DiveType.Rocket || player.DiveType.IsElephantGunDive()) return true;
        return player.DiveType == DiveType.Normal && player == owner && !spent
            && Plugin.Tuning.InJumpWindow(dashStart, pressTime);
    }

    /// <summary>
    /// Shared gate for both air moves: stamina of at least 1, airborne, no item escape used this
    /// airtime, jump input enabled, and no state in which the game holds the body or the input.
    /// </summary>
    private static bool CanSpendOnAirJump(PlayerMovement player) {
        PlayerInfo info = player.PlayerInfo;
        return Plugin.MovementEnabled && player != itemEscapeUsedBy && Stamina >= 1 && !player.IsGrounded
            && !player.IsRespawningOrDrowning && !player.IsKnockedOutOrRecovering
            && player.IsVisible && !info.Rigidbody.isKinematic && !info.ActiveGolfCartSeat.IsValid()
            && !info.AsGolfer.IsMatchResolved && !info.AsSpectator.IsSpectating
            && info.AsHittable.FrozenState != FrozenState.Frozen
            && PlayerInput.Controls.Gameplay.Jump.enabled;
    }

    /// <summary>
    /// Once per airtime, never while diving or wading.
    /// </summary>
    private static bool CanDoubleJump(PlayerMovement player) {
        if (player == doubleJumpUsedBy || player.DivingState != DivingState.NotActive
            || player.IsWadingInWater || !CanSpendOnAirJump(player)) return false;
        // The game's own gate on the air jump: armed items, swinging and menus take
        // the press for themselves.
        if (!MovementPatch.CanMove(player)) return false;
        PlayerInfo info = player.PlayerInfo;
        return !info.AsGolfer.IsAimingSwing && !info.AsGolfer.IsChargingSwing
            && !info.AsGolfer.IsSwinging && ItemMovement.AllowsNormalMovement(info.Inventory);
    }

    /// <summary>
    /// Takes the Jump press before the game's buffer does. A dive exit wins over a double jump, and
    /// when neither applies the original runs. An exit that is allowed but would not fit upright
    /// swallows the press without acting.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ConditionalInputBuffer), "Activate")]
    private static bool OnPress(ConditionalInputBuffer __instance, InputAction.CallbackContext context) {
        if (context.action != PlayerInput.Controls.Gameplay.Jump || !Plugin.MovementEnabled) return true;
        PlayerMovement player = GameManager.LocalPlayerMovement;
        if (!player) return true;
        bool exit = CanRequestDiveExit(player, context.time);
        if (!exit && !CanDoubleJump(player)) return true;
        if (exit && !CrouchSlide.FitsUpright(player, false)) return false;
        bool pad = MovementPatch.IsPadFlight(player);
        PlayerInfo info = player.PlayerInfo;
        Vector3 velocity = info.Rigidbody.linearVelocity;
        float jump = info.IsInJumboBurgerGiantForm
            ? GameManager.ItemSettings.JumboBurgerGiantFormJumpUpwardsSpeed
            : GameManager.PlayerMovementSettings.JumpUpwardsSpeed;
        // Cancelling the buffered press keeps the game from also acting on it.
        __instance.Cancel();
        if (exit) {
            bool item = player.DiveType != DiveType.Normal;
            if (item) {
                Plugin.Tuning.ApplyItemEscape(ref velocity.x, ref velocity.y, ref velocity.z,
                    jump, player.DiveType.IsElephantGunDive());
            } else {
                // Without horizontal speed, it takes the heading captured when the dive armed.
                Vector3 planar = Vector3.ProjectOnPlane(velocity, Vector3.up);
                float speed = planar.magnitude;
                Vector3 heading = speed > 1e-5f ? planar / speed : launchHeading;
                // The bonus is added along the heading, then vertical speed is floored at 0 before
                // jump speed is added, so a falling dive still leaves upward.
                velocity += heading * Plugin.Tuning.OnFootJumpBonus(speed,
                    unobstructedSpeed, ordinaryWeight, diveRunSpeed);
                velocity.y = Mathf.Max(0f, velocity.y) + jump;
            }
            info.Rigidbody.linearVelocity = velocity;
            // Unground on a grounded player calls RearmAirJumps, so these marks are saved and
            // restored to keep a dive exit from refunding the double jump or the down-dash.
            // EndDive disarms the dive during SetDiveState because spent is still false, and the
            // normal branch below sets owner and spent again.
            PlayerMovement savedDoubleJump = doubleJumpUsedBy;
            PlayerMovement savedDownDash = downDashUsedBy;
            SetDiveState(player, DivingState.NotActive);
            player.Unground(); doubleJumpUsedBy = savedDoubleJump; downDashUsedBy = savedDownDash;
            if (item) {
                // The item dive becomes a normal one, and the mark blocks normal and rocket dives
                // and further air jumps until ground contact.
                player.NetworkdiveType = DiveType.Normal;
                itemEscapeUsedBy = player;
            } else { spent = true; owner = player; }
        } else {
            doubleJumpUsedBy = player;
            // Only the first air jump of a pad flight is capped; later ones keep their speed.
            if (pad && !HasJumpedFromPad(player)) velocity = CapPadHorizontalSpeed(velocity);
            velocity.y = Plugin.Tuning.DoubleJumpSpeed(velocity.y, jump);
            info.Rigidbody.linearVelocity = velocity;
            CrouchSlide.Launched(player);
        }
        Spend(1);
        if (pad) jumpedFromPad = player;
        // A flip for a dive exit or for horizontal speed above 0.2 units per second (0.04
        // squared), otherwise a spin.
        info.AnimatorIo.BeginJump(exit || velocity.x * velocity.x + velocity.z * velocity.z > 0.04f
            ? JumpType.Flip : JumpType.Spin);
        if (!exit) {
            TravelAnimation.RequestFlip(player);
            StanceNetwork.SendEffect(player, MovementEffect.DoubleJumpFlip, default);
        }
        info.PlayerAudio.PlayJumpForAllClients(info.IsInJumboBurgerGiantForm);
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "UpdateIsGroundedAtAll")]
    private static void OnGroundContact(PlayerMovement __instance, bool ___isGroundedAtAll) {
        if (!___isGroundedAtAll) return;
        RearmAirJumps(__instance);
    }

    /// <summary>
    /// Air jumps come back with ground contact.
    /// </summary>
    private static void RearmAirJumps(PlayerMovement player) {
        // Only this player's marks are cleared; marks held for another player stay.
        if (player == jumpedFromPad) jumpedFromPad = null;
        if (player == firstCrouchPlayer) ClearCrouchTap();
        if (player == doubleJumpUsedBy) doubleJumpUsedBy = null;
        if (player == downDashUsedBy) downDashUsedBy = null;
        if (player == itemEscapeUsedBy) itemEscapeUsedBy = null;
    }

    /// <summary>
    /// An unspent dive that ends any other way is disarmed. A spent one stays armed until a real
    /// landing, which keeps the player from diving again in the air.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
    private static void EndDive(PlayerMovement __instance, DivingState state) {
        if (__instance == owner && !spent && state != DivingState.ActiveAndControllable) ResetDive();
    }

    /// <summary>
    /// A landing with the animation suppressed does not count for resetting a spent dive.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "UpdateGroundingState")]
    private static void OnFooting(PlayerMovement __instance, bool suppressLandingAnimation) {
        if (spent && __instance == owner && !suppressLandingAnimation && __instance.IsGrounded
            && __instance.DivingState == DivingState.NotActive) ResetDive();
    }

    /// <summary>
    /// Runs before the game's Unground. A pad launch drops the pad-jump mark, and taking off from
    /// ground rearms the air moves. A pad launch while already airborne gives back the down-dash
    /// and drops a pending tap.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Unground))]
    private static void OnImmediateTakeoff(PlayerMovement __instance, bool fromJumpPad) {
        if (fromJumpPad && __instance == jumpedFromPad) jumpedFromPad = null;
        if (__instance.IsGrounded) {
            RearmAirJumps(__instance);
        } else if (fromJumpPad && __instance.isLocalPlayer) {
            downDashUsedBy = null; ClearCrouchTap();
        }
        if (spent && __instance == owner && __instance.IsGrounded
            && __instance.DivingState == DivingState.NotActive) ResetDive();
    }

    /// <summary>
    /// Reward stamina is cleared when a client loads the course at hole index 0.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(CourseManager), "OnStartClient")]
    private static void OnCourseLoaded(CourseManager __instance) {
        if (__instance.NetworkcurrentHoleCourseIndex == 0) Pool.ClearReserve();
    }

    /// <summary>
    /// Runs when the network respawn state is set; only the local player reaching Respawned clears
    /// the moves and the slide landing.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.NetworkrespawnState), MethodType.Setter)]
    private static void OnRespawn(PlayerMovement __instance, RespawnState __0) {
        if (!__instance.isLocalPlayer || __0 != RespawnState.Respawned) return;
        ResetMovement();
        CrouchSlide.ResetLanding();
    }
}
