/*
 * Banks horizontal camera input during a normal or rocket dive so that DiveSteering can turn the
 * velocity by it. A postfix on both the orbit and first-person camera Rotate adds each frame's yaw
 * input to pending, scaled by a look percent and clamped to a per-frame turn limit. The bank is
 * keyed to the player, camera module, dive type and dive start timestamp; a key change or free
 * look clears it, and Consume hands it over and zeroes it. The down-dash sound and ring effect are
 * also played from here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SourceGolf;
[HarmonyPatch]
internal static class DiveLook {
    private static PlayerMovement owner;
    private static CameraModule camera;
    private static DiveType type;
    private static double started;
    private static float pending;

    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(OrbitCameraModule), nameof(CameraModule.Rotate));
        yield return AccessTools.Method(typeof(FirstPersonCameraModule), nameof(CameraModule.Rotate));
    }

    private static void Postfix(CameraModule __instance, Vector2 axis, float ___axisSensitivity) {
        // Only the active module's rotation counts, and none during a camera transition.
        if (!Plugin.MovementEnabled || CameraModuleController.IsTransitioning
            || __instance != CameraModuleController.CurrentModule) return;
        PlayerMovement player = GameManager.LocalPlayerMovement;
        if (!player || player.DivingState != DivingState.ActiveAndControllable
            || !DiveSteering.UsesLook(player.DiveType)) return;
        bool freeLook = FreeLook.IsHeld;
        // Any change of player, camera, dive type or dive start discards input banked for the
        // earlier dive.
        if (!Matches(player) || freeLook) pending = 0f;
        owner = player; camera = __instance; type = player.DiveType; started = player.DivingStateTimestamp;
        // The flight is steered by FreeLook; banking the look here would steer the
        // player a second time.
        if (freeLook) return;
        bool rocket = type == DiveType.Rocket;
        // The limit is degrees per second times frame time. For example, a turn of 180 at 60
        // frames per second caps one frame at 3 degrees.
        float turn = (rocket ? Plugin.Tuning.RocketTurn : Plugin.Tuning.DashTurn) * Time.deltaTime;
        float percent = rocket ? Plugin.Tuning.RocketLookPercent : Plugin.Tuning.DashLookPercent;
        float rotationDegrees = axis.x * ___axisSensitivity * (percent / 100f);
        pending += Mathf.Clamp(rotationDegrees, -turn, turn);
    }

    private static bool Matches(PlayerMovement player) => owner == player
        && camera == CameraModuleController.CurrentModule
        && type == player.DiveType && started == player.DivingStateTimestamp;

    internal static float Consume(PlayerMovement player) {
        // Returns 0 when the bank belongs to another dive, and zeroes it either way.
        float captured = Matches(player) ? pending : 0f;
        pending = 0f; return captured;
    }
}

internal static class DownDashEffect {
    /// <summary>
    /// The pooled burst is borrowed only to copy one child particle system. The copy destroys
    /// itself when it stops, and finally returns the pooled object on every path after it was
    /// obtained.
    /// </summary>
    internal static void Play(Vector3 origin) {
        FMODUnity.RuntimeManager.PlayOneShot(GameManager.AudioSettings.SpringBootFlipEvent, origin);
        if (!VfxPersistentData.TryGetPooledVfx(VfxType.PowerDownBurst, out PoolableParticleSystem pooled)) return;
        try {
            Transform source = pooled.transform.Find("Basic Ring Flipbook 2");
            if (!source || !source.TryGetComponent(out ParticleSystem system)) return;
            ParticleSystem fx = UnityEngine.Object.Instantiate(system, origin, Quaternion.identity);
            ParticleSystem.MainModule main = fx.main;
            main.stopAction = ParticleSystemStopAction.Destroy;
            fx.Play(false);
        } finally {
            pooled.ReturnToPool();
        }
    }
}
