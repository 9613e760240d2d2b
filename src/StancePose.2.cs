/*
 * Swaps a live Animator's controller among override controllers for crouching, airborne crouching,
 * sliding and a flip, each built only when first needed, and computes a smoothed ground tilt for
 * slides. UpdateController records the animator and its original controller, and drops every built
 * controller when either is replaced from outside. Build and BuildFlip wrap the original's
 * underlying controller, copy its existing overrides, then substitute clips. SlopeTilt blends a
 * normal kept across frames, and UpdateController clears that blend whenever the stance is not
 * sliding. Dispose puts the original back if one of the built controllers is active and destroys
 * them all.
 */
using System.Collections.Generic;

using UnityEngine;

namespace SourceGolf;

/// <summary>
/// Body pose for dives and crouching. Controller-only: these never touch HasDived,
/// the unified camera or CameraRig.
/// </summary>
internal sealed class StancePose
{
    /// <summary>
    /// Full-path hash, so it can be matched against fullPathHash as well as passed to HasState and
    /// Play.
    /// </summary>
    private static readonly int FlipState = Animator.StringToHash("Base Layer.In air.Jump.Left foot jump");

    private Animator animator;
    private RuntimeAnimatorController original;
    private AnimatorOverrideController crouch;
    private AnimatorOverrideController airCrouch;
    private AnimatorOverrideController slide;
    private AnimatorOverrideController flip;
    private bool onSlope;
    private Vector3 supportNormal = Vector3.up;
    /// <summary>
    /// True only while the built flip controller is the one assigned.
    /// </summary>
    internal bool PlayingFlip => flip && animator && animator.runtimeAnimatorController == flip;

    internal void UpdateController(Animator liveAnimator, Stance stance, bool grounded, bool canFlip, bool startFlip)
    {
        if (!liveAnimator || !liveAnimator.runtimeAnimatorController)
            return;
        var current = liveAnimator.runtimeAnimatorController;
        // A different animator, or a controller that none of these built, means the cached
        // overrides came from a stale original, so they are discarded and the new controller
        // becomes the original.
        if (liveAnimator != animator || current != original && current != crouch && current != airCrouch && current != slide && current != flip)
        {
            Dispose();
            animator = liveAnimator;
            original = current;
        }
        // Clearing this makes the next SlopeTilt snap to the ground normal instead of blending
        // from an old one.
        if (stance != Stance.Sliding)
            onSlope = false;
        // Starting a flip restarts the state at time zero and returns, so the stance logic below
        // cannot replace the controller in the same call.
        if (canFlip && startFlip && animator.HasState(0, FlipState))
        {
            if (!flip)
                flip = BuildFlip();
            if (flip)
            {
                animator.runtimeAnimatorController = flip;
                animator.Play(FlipState, 0, 0f);
                return;
            }
        }
        else if (canFlip && PlayingFlip && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == FlipState)
        {
            // The flip controller stays until the animator leaves the flip state, after which the
            // stance choice below takes over.
            return;
        }
        // Any stance not handled below goes back to the original controller.
        var target = original;
        if (stance == Stance.Crouched && !grounded)
        {
            if (!airCrouch)
                airCrouch = Build(false, true);
            target = airCrouch;
        }
        else if (stance == Stance.Crouched)
        {
            if (!crouch)
                crouch = Build(false);
            target = crouch;
        }
        else if (stance == Stance.Sliding)
        {
            if (!slide)
                slide = Build(true);
            target = slide;
        }
        // Assigns only on change, so the animator is not rebound every call.
        if (target && target != animator.runtimeAnimatorController)
            animator.runtimeAnimatorController = target;
    }

    private AnimatorOverrideController BuildFlip()
    {
        // With no such item data or override controller this returns null, and UpdateController
        // then skips the flip.
        if (!GameManager.AllItems.TryGetItemData((ItemType)5, out var boots) || !boots.AnimatorOverrideController)
            return null;
        var sourceOv = original as AnimatorOverrideController;
        // When the original is itself an override, its base is wrapped and its overrides copied so
        // its clip swaps survive.
        var baseController = sourceOv ? sourceOv.runtimeAnimatorController : original;
        var bootPairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        boots.AnimatorOverrideController.GetOverrides(bootPairs);
        // Only the first pair whose clip has this name is used, and its base clip is mapped to the
        // boot clip.
        foreach (var pair in bootPairs)
        {
            if (!pair.Value || pair.Value.name != "Player_Spring_Boots_Jump_Forward_L_Foot")
                continue;
            var result = new AnimatorOverrideController(baseController);
            if (sourceOv)
            {
                var previous = new List<KeyValuePair<AnimationClip, AnimationClip>>(sourceOv.overridesCount);
                sourceOv.GetOverrides(previous);
                result.ApplyOverrides(previous);
            }
            result[pair.Key] = pair.Value;
            return result;
        }
        return null;
    }

    private AnimatorOverrideController Build(bool belly, bool holdCrouchIdle = false)
    {
        var sourceOv = original as AnimatorOverrideController;
        // With no override as the original, overrides are read from the fresh result, which gives
        // the base clips with no replacements.
        var result = new AnimatorOverrideController(sourceOv ? sourceOv.runtimeAnimatorController : original);
        var source = new List<KeyValuePair<AnimationClip, AnimationClip>>(result.overridesCount);
        (sourceOv ? sourceOv : result).GetOverrides(source);

        var sneak = GameManager.ItemSettings.SmokeBombInvisibilityAnimatorController;
        var sneakPairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        if (sneak)
            sneak.GetOverrides(sneakPairs);
        // One map is keyed by base clip for direct swaps, the other by clip name for fallbacks;
        // later duplicates overwrite earlier ones.
        var sneakByBase = new Dictionary<AnimationClip, AnimationClip>();
        var sneakByName = new Dictionary<string, AnimationClip>();
        foreach (var pair in sneakPairs)
        {
            if (!pair.Value || !pair.Value.name.StartsWith("Player_Smoke_Bomb_Sneak_", System.StringComparison.Ordinal))
                continue;
            sneakByBase[pair.Key] = pair.Value;
            sneakByName[pair.Value.name] = pair.Value;
        }
        // The named idle is the default, and a sneak clip mapped to Player_Idle replaces it below.
        sneakByName.TryGetValue("Player_Smoke_Bomb_Sneak_Idle", out var sneakIdle);
        AnimationClip proneClip = null;
        foreach (var pair in source)
        {
            if (pair.Key.name == "Player_Idle" && sneakByBase.TryGetValue(pair.Key, out var idle))
                sneakIdle = idle;
            // Uses the current override of the prone cycle if there is one, else the base clip.
            if (pair.Key.name == "Player_Dive_Prone_Cycle")
                proneClip = pair.Value ? pair.Value : pair.Key;
        }
        for (var i = 0; i < source.Count; i++)
        {
            var baseClip = source[i].Key;
            var name = baseClip.name;
            var isDive = name.StartsWith("Player_Dive", System.StringComparison.Ordinal);
            // Belly mode also replaces every Player_Dive clip, not only locomotion.
            if (!IsLocomotion(name) && !(belly && isDive))
                continue;
            AnimationClip sneakClip;
            // Order of choice: the prone clip for every entry when sliding, the sneak idle for
            // airborne crouch, a direct mapping, then a name-based fallback.
            if (belly)
                sneakClip = proneClip;
            else if (holdCrouchIdle && sneakIdle)
                sneakClip = sneakIdle;
            else if (!sneakByBase.TryGetValue(baseClip, out sneakClip))
            {
                // For example, Player_Walk_Left with no direct mapping gives Walk and looks up
                // Player_Smoke_Bomb_Sneak_Walk; Idle is tested first and Run is the default, so
                // strafes fall back to the run clip.
                var state = "Run";
                if (name.Contains("Idle")) state = "Idle";
                else if (name.Contains("Walk")) state = "Walk";
                else if (name.Contains("Land")) state = "Land_Stationary";
                else if (name.Contains("Jump") || name.Contains("Fall")) state = "Jump_Stationary";
                sneakByName.TryGetValue("Player_Smoke_Bomb_Sneak_" + state, out sneakClip);
            }
            // When no clip is found the entry keeps the override it came with.
            if (sneakClip)
                source[i] = new KeyValuePair<AnimationClip, AnimationClip>(baseClip, sneakClip);
        }
        result.ApplyOverrides(source);
        return result;
    }

    // every motion family reached by the airborne/grounded blend tree: idle, walk, run, strafe, fall, jump, land, and the unique unarmed forward run
    private static bool IsLocomotion(string name)
        => name == "Player_Idle"
           || name.StartsWith("Player_Walk_", System.StringComparison.Ordinal)
           || name.StartsWith("Player_Run_", System.StringComparison.Ordinal)
           || name.StartsWith("Player_Strafe_", System.StringComparison.Ordinal)
           || name.StartsWith("Player_Fall_", System.StringComparison.Ordinal)
           || name.StartsWith("Player_Jump_", System.StringComparison.Ordinal)
           || name.StartsWith("Player_Land_", System.StringComparison.Ordinal)
           || name == "Player_Unarmed_Run_Forward";

    internal Quaternion SlopeTilt(PlayerMovement player)
    {
        var normal = player.GroundData.normal;
        // For other players the normal comes from a ray that starts 0.35 height units above the
        // feet and reaches as far below them.
        if (!player.isLocalPlayer)
        {
            var scale = CrouchSlide.Height(player);
            normal = Physics.Raycast(player.transform.position + Vector3.up * (0.35f * scale),
                Vector3.down, out var hit, 0.7f * scale, (int)GameManager.LayerSettings.PlayerGroundableMask,
                QueryTriggerInteraction.Ignore)
                ? hit.normal
                : Vector3.up;
        }
        // Flat or downward normals would tilt the body over, so up is used instead.
        if (normal.y <= 0.001f)
            normal = Vector3.up;
        // The blend factor does not depend on frame rate: at 60 fps, 1 - exp(-18/60) is about 0.26
        // of the remaining gap per frame.
        supportNormal = onSlope
            ? Vector3.Slerp(supportNormal, normal.normalized, 1f - Mathf.Exp(-18f * Time.deltaTime))
            : normal.normalized;
        // Stays set until UpdateController sees a stance other than sliding.
        onSlope = true;
        return Quaternion.FromToRotation(Vector3.up, supportNormal);
    }

    internal void Dispose()
    {
        if (animator)
        {
            // A controller set by something else is left in place.
            if (animator.runtimeAnimatorController == crouch || animator.runtimeAnimatorController == airCrouch
                || animator.runtimeAnimatorController == slide || PlayingFlip)
            {
                if (original)
                    animator.runtimeAnimatorController = original;
            }
        }
        if (crouch)
            Object.Destroy(crouch);
        if (airCrouch)
            Object.Destroy(airCrouch);
        if (slide)
            Object.Destroy(slide);
        if (flip)
            Object.Destroy(flip);
        // Nulled so the next UpdateController builds each controller again when first needed.
        crouch = airCrouch = slide = flip = null;
        animator = null;
        original = null;
        onSlope = false;
    }
}
