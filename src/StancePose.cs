/*
 * Switches a player's animator between its original controller and lazily built override
 * controllers for ground crouch, air crouch, slide and flip. UpdateController is called repeatedly
 * with the live animator and the current stance. When the animator changes or carries a controller
 * this class did not build, it disposes what it built and captures the new controller as the
 * original. Override controllers reuse the original's base controller and overrides, and swap
 * locomotion clips for sneak clips from the smoke-bomb item or for the dive-prone clip. Dispose
 * puts the original back and destroys every built controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SourceGolf
{
    internal sealed class StancePose
    {
        private Animator animator;
        /// <summary>
        /// Controller found on the animator when it was none of ours; it is the fallback target and
        /// what Dispose restores.
        /// </summary>
        private RuntimeAnimatorController original;
        private AnimatorOverrideController crouch, airCrouch, slide, flip;
        private AnimationClip slideClip;
        private SlideBodyPose slideBody;

        /// <summary>
        /// True only while the animator runs the built flip controller.
        /// </summary>
        internal bool PlayingFlip => flip && animator && animator.runtimeAnimatorController == flip;

        internal void ApplySlideBody(PlayerInfo info)
        {
            if (!slideClip || !animator) return;
            // Built once per captured animator; Dispose clears it, so a new animator gets a fresh
            // pose object.
            if (slideBody == null) slideBody = new SlideBodyPose(animator, info, slideClip);
            slideBody.Apply(slideClip, animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
        }

        internal void RestoreSlideBody()
        {
            slideBody?.Restore();
        }

        internal void UpdateController(Animator liveAnimator, Stance stance, bool grounded, bool canFlip,
            bool startFlip)
        {
            if (!liveAnimator || !liveAnimator.runtimeAnimatorController) return;
            var current = liveAnimator.runtimeAnimatorController;
            // A new animator, or a controller outside the five known ones, means something else
            // installed it, so it becomes the new original.
            if (liveAnimator != animator || (current != original && current != crouch && current != airCrouch
                                             && current != slide && current != flip))
            {
                // Dispose runs first because it restores and destroys controllers built for the
                // old original.
                Dispose();
                animator = liveAnimator;
                original = current;
            }

            if (canFlip && startFlip && animator.HasState(0, FlipState))
            {
                // BuildFlip can return null; flip then stays null, so the build is retried on
                // later calls and this call falls through to the stance logic.
                if (!flip) flip = BuildFlip();
                if (flip)
                {
                    animator.runtimeAnimatorController = flip;
                    animator.Play(FlipState, 0, 0f);
                    return;
                }
            }

            // Keeps the flip controller until layer 0 leaves the flip state; after that the stance
            // target below replaces it.
            if (canFlip && PlayingFlip && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == FlipState) return;

            // Any stance other than crouched or sliding returns the original controller.
            var target = original;
            if (stance == Stance.Crouched && !grounded)
            {
                if (!airCrouch) airCrouch = Build(belly: false, holdCrouchIdle: true);
                target = airCrouch;
            }
            else if (stance == Stance.Crouched)
            {
                if (!crouch) crouch = Build(belly: false);
                target = crouch;
            }
            else if (stance == Stance.Sliding)
            {
                if (!slide) slide = Build(belly: true);
                target = slide;
            }

            // Assigns only on change, so repeated calls in one stance leave the running controller
            // alone.
            if (target && target != animator.runtimeAnimatorController) animator.runtimeAnimatorController = target;
        }

        private AnimatorOverrideController BuildFlip()
        {
            if (!GameManager.AllItems.TryGetItemData(ItemType.Backflip_01, out var data)
                || !data.AnimatorOverrideController)
                return null;
            // When the original is itself an override controller, the flip is built on its base
            // and its overrides are copied first.
            var backflip = original as AnimatorOverrideController;
            var baseController = backflip ? backflip.runtimeAnimatorController : original;
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            data.AnimatorOverrideController.GetOverrides(overrides);
            foreach (var pair in overrides)
            {
                // Only the one clip with this name is taken from the backflip item; its key is the
                // base clip it replaces.
                if (!pair.Value || pair.Value.name != "Player_Spring_Boots_Jump_Forward_L_Foot") continue;
                var flip = new AnimatorOverrideController(baseController);
                if (backflip)
                {
                    var existing = new List<KeyValuePair<AnimationClip, AnimationClip>>(backflip.overridesCount);
                    backflip.GetOverrides(existing);
                    // Keep the existing overrides; the backflip clip goes on top.
                    flip.ApplyOverrides(existing);
                }
                flip[pair.Key] = pair.Value;
                return flip;
            }
            return null;
        }

        private AnimatorOverrideController Build(bool belly, bool holdCrouchIdle = false)
        {
            var wrapper = original as AnimatorOverrideController;
            var controller = new AnimatorOverrideController(wrapper ? wrapper.runtimeAnimatorController : original);
            // Overrides come from the wrapper when there is one, so its replacements survive
            // unless a sneak or prone clip overwrites them.
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(controller.overridesCount);
            (wrapper ? wrapper : controller).GetOverrides(overrides);
            var clipProvider = GameManager.ItemSettings.SmokeBombInvisibilityAnimatorController;
            var provided = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            if (clipProvider) clipProvider.GetOverrides(provided);
            // Sneak clips indexed twice: by the base clip they replace and by their own name, the
            // latter for the fallback lookup below.
            var smokeByOriginal = new Dictionary<AnimationClip, AnimationClip>();
            var smokeByName = new Dictionary<string, AnimationClip>();
            foreach (var pair in provided)
            {
                if (!pair.Value || !pair.Value.name.StartsWith("Player_Smoke_Bomb_Sneak_", StringComparison.Ordinal))
                    continue;
                smokeByOriginal[pair.Key] = pair.Value;
                smokeByName[pair.Value.name] = pair.Value;
            }
            smokeByName.TryGetValue("Player_Smoke_Bomb_Sneak_Idle", out var smokeIdle);
            AnimationClip diveProne = null;
            foreach (var pair in overrides)
            {
                // The sneak clip mapped to Player_Idle wins over the one found by name.
                if (pair.Key.name == "Player_Idle" && smokeByOriginal.TryGetValue(pair.Key, out var idle)) smokeIdle = idle;
                if (pair.Key.name == "Player_Dive_Prone_Cycle")
                    diveProne = pair.Value ? pair.Value : pair.Key;
            }
            // slideClip is only set when the slide controller is built; ApplySlideBody does
            // nothing until then.
            if (belly) slideClip = diveProne;

            for (var i = 0; i < overrides.Count; i++)
            {
                var pair = overrides[i];
                var name = pair.Key.name;
                var diveOriginal = name.StartsWith("Player_Dive", StringComparison.Ordinal);
                // Only locomotion clips change, except that the slide also replaces every
                // Player_Dive clip with the prone cycle.
                if (!IsLocomotion(name) && !(belly && diveOriginal)) continue;
                AnimationClip clip;
                if (belly) clip = diveProne;
                else if (holdCrouchIdle && smokeIdle) clip = smokeIdle;
                else if (!smokeByOriginal.TryGetValue(pair.Key, out clip))
                {
                    // Name-based fallback checked in this order: "Player_Walk_Land" gives Walk,
                    // "Player_Fall_Loop" gives Jump_Stationary, and "Player_Strafe_Left" matches
                    // nothing and gives Run.
                    var kind = "Run";
                    if (name.Contains("Idle")) kind = "Idle";
                    else if (name.Contains("Walk")) kind = "Walk";
                    else if (name.Contains("Land")) kind = "Land_Stationary";
                    else if (name.Contains("Jump") || name.Contains("Fall")) kind = "Jump_Stationary";
                    smokeByName.TryGetValue("Player_Smoke_Bomb_Sneak_" + kind, out clip);
                }
                // With no clip found the pair is left as read, keeping the wrapper's override or
                // no override.
                if (clip) overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip);
            }
            controller.ApplyOverrides(overrides);
            return controller;
        }

        private static bool IsLocomotion(string name) => name == "Player_Idle" ||
            name.StartsWith("Player_Walk_", StringComparison.Ordinal) ||
            name.StartsWith("Player_Run_", StringComparison.Ordinal) ||
            name.StartsWith("Player_Strafe_", StringComparison.Ordinal) ||
            name.StartsWith("Player_Fall_", StringComparison.Ordinal) ||
            name.StartsWith("Player_Jump_", StringComparison.Ordinal) ||
            name.StartsWith("Player_Land_", StringComparison.Ordinal) ||
            name == "Player_Unarmed_Run_Forward";

        internal void Dispose()
        {
            slideBody?.Dispose();
            slideBody = null;
            slideClip = null;
            // The original is restored only if one of ours is active; a foreign controller stays.
            if (animator && (animator.runtimeAnimatorController == crouch ||
                animator.runtimeAnimatorController == airCrouch || animator.runtimeAnimatorController == slide || PlayingFlip) && original)
                animator.runtimeAnimatorController = original;
            if (crouch) UnityEngine.Object.Destroy(crouch);
            if (airCrouch) UnityEngine.Object.Destroy(airCrouch);
            if (slide) UnityEngine.Object.Destroy(slide);
            if (flip) UnityEngine.Object.Destroy(flip);
            // Cleared so the lazy builders create fresh controllers for the next original.
            crouch = airCrouch = slide = flip = null;
            animator = null;
            original = null;
        }

        /// <summary>
        /// Full-path hash compared against layer 0's fullPathHash and used by HasState and Play.
        /// </summary>
        private static readonly int FlipState = Animator.StringToHash(
            "Base Layer.In air.Jump.Left foot jump");
    }
}
