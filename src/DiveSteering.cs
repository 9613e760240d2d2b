/*
 * Steers active dives on each physics step by patching the game's dive update. Before the update,
 * normal and rocket dives turn their velocity by the camera yaw banked in DiveLook, then face the
 * body along the flat velocity when the dive collider can turn. After it, elephant-gun dives turn
 * toward the stick direction relative to the camera at a capped rate, and slow ones speed up
 * toward run speed. Both halves share one gate that rejects any state where the player is not
 * freely airborne in a controllable dive.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SourceGolf;
[HarmonyPatch(typeof(PlayerMovement), "UpdateDivingState")]
internal static class DiveSteering {
    internal static bool UsesLook(DiveType type) =>
        type == DiveType.Normal || type == DiveType.Rocket;

    private static bool CanSteer(PlayerMovement player) {
        if (!Plugin.MovementEnabled || !player.isLocalPlayer
            || player.DivingState != DivingState.ActiveAndControllable || player.IsGrounded
            || player.IsRespawningOrDrowning || player.IsKnockedOutOrRecovering
            || !player.IsVisible || player.IsWadingInWater) return false;
        PlayerInfo info = player.PlayerInfo;
        return !info.Rigidbody.isKinematic && !info.ActiveGolfCartSeat.IsValid()
            && !info.AsSpectator.IsSpectating && !info.AsGolfer.IsMatchResolved
            && info.AsHittable.FrozenState != FrozenState.Frozen;
    }

    private static void Prefix(PlayerMovement __instance) {
        PlayerMovement player = __instance;
        if (!UsesLook(player.DiveType) || !CanSteer(player)) return;
        Rigidbody rb = player.PlayerInfo.Rigidbody;
        // Consume empties the bank even when no yaw is available below, so a banked turn is never
        // applied on a later step.
        float banked = DiveLook.Consume(player);
        Vector3 v = rb.linearVelocity;
        // A free look carries its own aim (FreeLook).
        if (MovementPatch.TryGetYaw(out float yaw, true)) {
            FreeLook.GetHeading(player, yaw, out bool freeLook);
            // While free look holds the aim, the banked turn is dropped.
            if (!freeLook) v = Quaternion.AngleAxis(banked, Vector3.up) * v;
        }
        // Velocity-tracking, with the body driven as well as the transform.
        Vector3 flat = Vector3.ProjectOnPlane(v, Vector3.up);
        // Below 0.2 units per second of flat speed there is no usable heading, so the step ends
        // without writing anything, including the turned velocity.
        if (flat.sqrMagnitude < 0.04f) return;
        Quaternion target = Quaternion.LookRotation(flat);
        if (Quaternion.Angle(rb.rotation, target) > 0.01f) {
            // When the collider cannot turn, the whole step is abandoned, including the velocity
            // turn.
            if (!ProneCollision.CanTurn(player, player.DivingCollider, rb.rotation, target)) return;
            player.transform.rotation = target;
            rb.rotation = target;
            rb.MoveRotation(target);
        }
        // Written last so the turned velocity is kept once the body faces it.
        rb.linearVelocity = v;
    }

    /// <summary>
    /// The turn limit per step is RifleTurn × stick strength × dt degrees. For example, RifleTurn
    /// 90 at full stick with dt 0.02 allows 1.8 degrees per step.
    /// </summary>
    private static void Postfix(PlayerMovement __instance) {
        PlayerMovement player = __instance;
        if (!player.DiveType.IsElephantGunDive() || !CanSteer(player)) return;
        PlayerInfo info = player.PlayerInfo;
        float turn = Plugin.Tuning.RifleTurn;
        InputAction stick = PlayerInput.Controls.Gameplay.Move;
        if (turn <= 0f || !stick.enabled || !MovementPatch.TryGetYaw(out float yaw, true)) return;
        yaw = FreeLook.GetHeading(player, yaw, out _);
        Vector2 input = stick.ReadValue<Vector2>();
        float strength = Mathf.Clamp01(input.magnitude);
        if (strength <= 1e-3f) return;
        Vector3 velocity = info.Rigidbody.linearVelocity;
        Vector2 planar = new(velocity.x, velocity.z);
        float speed = planar.magnitude;
        // A standing start has no heading of its own to offer, so the target is the heading.
        float target = yaw + Mathf.Atan2(input.x, input.y) * Mathf.Rad2Deg;
        float current = speed > 1e-3f ? Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg : target;
        float maximumTurn = turn * strength * Time.fixedDeltaTime;
        float angle = Mathf.MoveTowardsAngle(current, target, maximumTurn);
        float run = GameManager.PlayerMovementSettings.DefaultMoveSpeed;
        // facing is the cosine of the remaining turn, floored at 0, so speed builds only while
        // roughly aimed at the target. A dive already at or above run × strength is never slowed
        // here.
        float facing = Mathf.Clamp01(Mathf.Cos((target - angle) * Mathf.Deg2Rad));
        if (speed < run * strength) {
            speed = Mathf.MoveTowards(speed, run * strength,
                run * maximumTurn * Mathf.Deg2Rad * facing);
        }
        velocity.x = Mathf.Sin(angle * Mathf.Deg2Rad) * speed;
        velocity.z = Mathf.Cos(angle * Mathf.Deg2Rad) * speed;
        info.Rigidbody.linearVelocity = velocity;
    }
}
