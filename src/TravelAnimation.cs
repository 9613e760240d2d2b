/*
 * Replaces the locomotion animation of ordinary on-foot movement and turns the body to face the
 * direction of travel, using Harmony patches on the player's update methods. In the Update
 * postfix, the animator's six locomotion floats are saved and overwritten with a gait derived from
 * measured speed, and the prefix on PlayerAnimatorIo's OnPreLateBUpdate writes the saved values
 * back. The LateUpdate postfix rotates the skeleton root toward a smoothed heading and adds sprint
 * lean, arm sweep, slide alignment and body drops, recording each rotation it applies. The next
 * Update or FixedUpdate prefix undoes those poses before game code runs. Per-player state lives in
 * a Pose created lazily per PlayerMovement.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SourceGolf
{
    // Travel animation replaces movement animations only. Combat, item, emote, and knockout animations retain
    // their original locomotion parameters.
    [HarmonyLib.HarmonyPatch]
    internal static class TravelAnimation
    {
        /// <summary>
        /// Animator bool hashes that AllowsTravelAnimation reads to leave swings untouched.
        /// </summary>
        private static readonly int ChargingSwing = Animator.StringToHash("Is charging swing");
        private static readonly int Swinging = Animator.StringToHash("Is swinging");
        /// <summary>
        /// Signature bound to PlayerMovement's private TryFindGround, so ObserverVelocity can find
        /// the ground under a remote player.
        /// </summary>
        private delegate bool GroundProbe(PlayerMovement player, float extraReach, out RaycastHit hit, out Vector3 contact);
        private static readonly GroundProbe FindGround = HarmonyLib.AccessTools.MethodDelegate<GroundProbe>(
            HarmonyLib.AccessTools.Method(typeof(PlayerMovement), "TryFindGround"));
        /// <summary>
        /// The order matters: SetGait writes each slot by index, and Pose.OriginalParameters stores
        /// the saved values in the same order.
        /// </summary>
        private static readonly int[] Parameters =
        {
            Animator.StringToHash("Input magnitude"), Animator.StringToHash("Smooth input right"),
            Animator.StringToHash("Smooth input forward"), Animator.StringToHash("Smoothed horizontal speed"),
            Animator.StringToHash("Movement local yaw"), Animator.StringToHash("Strafe strength"),
        };
        /// <summary>
        /// Reads PlayerAnimatorIo's private animator field without reflection on each call.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<PlayerAnimatorIo, Animator> AnimatorOf =
            HarmonyLib.AccessTools.FieldRefAccess<PlayerAnimatorIo, Animator>("animator");
        /// <summary>
        /// Entries go away with their PlayerMovement, so destroyed players leave no Pose behind.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerMovement, Pose> Poses = new ConditionalWeakTable<PlayerMovement, Pose>();
        /// <summary>
        /// Stance controllers that have been active, kept so ClearControllers can dispose them all
        /// at once; being a set, repeated adds each frame store one entry.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<StancePose> Controllers = new System.Collections.Generic.HashSet<StancePose>();
        /// <summary>
        /// Creates the Pose if needed; the flag is passed to the stance controller and cleared on
        /// the next SetGait.
        /// </summary>
        internal static void RequestFlip(PlayerMovement player) => Poses.GetValue(player, static value => new Pose(value)).FlipRequested = true;
        internal static void ClearControllers() { foreach (var controller in Controllers) controller.Dispose(); Controllers.Clear(); }
        /// <summary>
        /// Runs before the player is destroyed so its stance controller is disposed and dropped
        /// from the set while the Pose can still be found.
        /// </summary>
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "OnWillBeDestroyed")]
        private static void RemoveController(PlayerMovement __instance)
        {
            if (Poses.TryGetValue(__instance, out var pose) && pose.LowPose != null)
            {
                pose.LowPose.Dispose(); Controllers.Remove(pose.LowPose);
            }
        }
        /// <summary>
        /// True only for a visible player on foot with no special state and no item that steers
        /// facing; allowSwingAim lets an aiming swing through for the slide-with-item case in
        /// FaceTravel.
        /// </summary>
        private static bool Ordinary(PlayerMovement p, bool allowSwingAim = false)
        {
            var info = p.PlayerInfo;
            if (!Plugin.MovementEnabled || !p.IsVisible || !info || !info.BonesParent || p.IsRespawningOrDrowning
                || p.IsKnockedOutOrRecovering || p.IsWadingInWater || p.DivingState != DivingState.NotDiving
                || info.ActiveGolfCartSeat.IsValid() || info.AsHittable.FrozenState == FrozenState.Frozen
                || (!allowSwingAim && info.AsGolfer.IsAimingSwingNetworked()) || ItemControlsFacing(info.Inventory)) return false;
            // Even when the movement state is ordinary, animator-driven actions such as swings and
            // emotes still veto the override.
            return AllowsTravelAnimation(AnimatorOf(info.AnimatorIo));
        }
        /// <summary>
        /// False when the animator is missing or uninitialised, a swing is charging or playing, or
        /// any emote, victory or loss integer is nonzero.
        /// </summary>
        internal static bool AllowsTravelAnimation(Animator animator) => animator && animator.isInitialized
            && !animator.GetBool(ChargingSwing) && !animator.GetBool(Swinging)
            && animator.GetInteger(PlayerAnimatorIo.emoteHash) == 0
            && animator.GetInteger(PlayerAnimatorIo.victoryDanceHash) == 0
            && animator.GetInteger(PlayerAnimatorIo.lossAnimationHash) == 0;
        /// <summary>
        /// The local player reads its own item-use state, and remote players read the networked
        /// item use, since only the networked value is available for them.
        /// </summary>
        private static bool HasItemGesture(PlayerInventory inventory) => inventory.IsAimingItemNetworked()
            || (inventory.isLocalPlayer ? inventory.IsUsingItemAtAll
                : inventory.PlayerInfo.NetworkedCurrentItemUse != ItemUse.None);
        /// <summary>
        /// A remote unarmed player in giant form also counts as carrying a mobile handheld, so it
        /// keeps the travel pose.
        /// </summary>
        private static bool UsesTravelPose(PlayerInventory inventory)
        {
            var info = inventory.PlayerInfo;
            return inventory.isLocalPlayer ? ItemMovement.IsMobileHandheld(inventory.GetEffectivelyEquippedItem(true))
                : ItemMovement.IsMobileHandheld(info.NetworkedEquippedItem)
                    || (info.NetworkedEquippedItem == ItemType.Unarmed && info.IsInJumboBurgerGiantForm);
        }
        /// <summary>
        /// Item gestures are split in two: mobile ones keep travel facing but suppress sprint and
        /// airborne poses, and the rest hand facing back to the game through Ordinary.
        /// </summary>
        private static bool MobileItemGesture(PlayerInventory inventory) => HasItemGesture(inventory) && UsesTravelPose(inventory);
        internal static bool ItemControlsFacing(PlayerInventory inventory) => HasItemGesture(inventory) && !UsesTravelPose(inventory);

        /// <summary>
        /// Subtracts the velocity of a rigidbody under a grounded player. For example, walking at 3
        /// units/s on a platform that also moves at 3 units/s gives 0, so the player reads as idle
        /// instead of running.
        /// </summary>
        internal static Vector3 ObserverVelocity(PlayerMovement player, Vector3 worldVelocity)
        {
            if (player.IsGrounded && player.GroundTerrainType != GroundTerrainType.None
                && FindGround(player, 0f, out var ground, out _) && ground.rigidbody)
                worldVelocity -= ground.rigidbody.linearVelocity;
            return worldVelocity;
        }
        /// <summary>
        /// Undoes last frame's LateUpdate pose before the game's Update reads or animates the
        /// bones.
        /// </summary>
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "Update")]
        private static void Restore(PlayerMovement __instance)
        { if (Poses.TryGetValue(__instance, out var p)) p.RestoreRotations(); }
        /// <summary>
        /// FixedUpdate gets the same restore, so physics code also sees unposed bones when it runs
        /// before Update.
        /// </summary>
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
        private static void RestoreBeforePhysics(PlayerMovement __instance) => Restore(__instance);
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "Update")]
        private static void SetGait(PlayerMovement __instance)
        {
            var mode = CrouchSlide.Mode(__instance);
            Poses.TryGetValue(__instance, out Pose mobilePose);
            // Leaving the slide clears the latched item flag, so FaceTravel decides it afresh on
            // the next slide.
            if (mobilePose != null && mode != Stance.Sliding) mobilePose.SlidingWithItem = false;
            // A controller is only created once the player leaves standing or a flip is requested;
            // after that it keeps being updated while standing, so it can wind down.
            if (mode != Stance.Standing || mobilePose?.LowPose != null || (mobilePose?.FlipRequested ?? false))
            {
                if (mobilePose == null) mobilePose = Poses.GetValue(__instance, static value => new Pose(value));
                mobilePose.LowPose ??= new StancePose();
                if (mode != Stance.Standing || mobilePose.FlipRequested) Controllers.Add(mobilePose.LowPose);
                // The airborne-pose flag needs the player to be in the air and free of diving,
                // knockout, respawn, cart, freeze, hidden and mobile item gestures.
                if (Plugin.MovementEnabled)
                    mobilePose.LowPose.UpdateController(AnimatorOf(__instance.PlayerInfo.AnimatorIo), mode,
                        __instance.IsGrounded, !__instance.IsGrounded && __instance.DivingState == DivingState.NotDiving
                        && !__instance.IsKnockedOutOrRecovering && !__instance.IsRespawningOrDrowning && __instance.IsVisible
                        && !__instance.PlayerInfo.ActiveGolfCartSeat.IsValid()
                        && __instance.PlayerInfo.AsHittable.FrozenState != FrozenState.Frozen
                        && !MobileItemGesture(__instance.PlayerInfo.Inventory),
                        mobilePose.FlipRequested);
                // The flip request is consumed here even when movement is disabled, so a stale
                // request never fires later.
                mobilePose.FlipRequested = false;
            }
            // Airborne or special states clear the grace timers, so landing starts from idle
            // instead of a remembered run.
            if (!Ordinary(__instance) || !__instance.IsGrounded)
            {
                if (Poses.TryGetValue(__instance, out var idle)) idle.ResetGait();
                return;
            }
            var animator = AnimatorOf(__instance.PlayerInfo.AnimatorIo);
            if (!animator || !animator.isActiveAndEnabled) return;
            var pose = Poses.GetValue(__instance, static value => new Pose(value));
            // Saves the game's values so RestoreParameters can put them back before the animator's
            // late pass.
            for (int i = 0; i < Parameters.Length; i++) pose.OriginalParameters[i] = animator.GetFloat(Parameters[i]);
            pose.HasParameters = true;
            float speed = pose.GetGaitSpeed(pose.HorizontalVelocity(__instance).magnitude, Time.timeAsDouble);
            // Example: a smoothed speed of 0.1 gives 0 (idle), 3 gives the walk factor, and 6
            // gives 1 (run). Crouching caps the gait at walk whatever the speed.
            float gait = speed < IdleSpeed ? 0f : speed < RunSpeed || CrouchSlide.Mode(__instance) == Stance.Crouched
                ? GameManager.PlayerMovementSettings.WalkSpeedFactor : 1f;
            animator.SetFloat(Parameters[0], gait);
            // Sideways input, local yaw and strafe are zeroed because the body is already turned
            // toward travel, so straight-ahead animation fits.
            animator.SetFloat(Parameters[1], 0f);
            animator.SetFloat(Parameters[2], gait);
            // Smoothed speed is capped at 8 and is zero at idle so the blend never runs past its
            // range.
            animator.SetFloat(Parameters[3], gait == 0f ? 0f : Mathf.Min(speed, 8f));
            animator.SetFloat(Parameters[4], 0f);
            animator.SetFloat(Parameters[5], 0f);
        }
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(PlayerAnimatorIo), "OnPreLateBUpdate")]
        private static void RestoreParameters(PlayerInfo ___playerInfo, Animator ___animator)
        {
            if (!___playerInfo || !___playerInfo.Movement || !Poses.TryGetValue(___playerInfo.Movement, out var pose)
                || !pose.HasParameters) return;
            for (int i = 0; i < Parameters.Length; i++) ___animator.SetFloat(Parameters[i], pose.OriginalParameters[i]);
            pose.HasParameters = false;
        }
        /// <summary>
        /// Per-player state: heading and sprint weight, gait timers, saved animator floats, and the
        /// bones plus the rotations applied to them.
        /// </summary>
        private sealed class Pose
        {
            internal StancePose LowPose;
            internal bool SlidingWithItem, FlipRequested;
            /// <summary>
            /// Root local position before posing and after it; RestoreRotations uses the pair to
            /// undo the move only when nothing else moved the root.
            /// </summary>
            private Vector3 originalRootPosition, posedRootPosition;
            private bool movedRoot;
            internal Vector3 Heading;
            internal float Sprint;
            private Vector3 horizontalVelocity;
            private int velocityFrame = -1;
            private double lastMoving = double.NegativeInfinity, lastRunning = double.NegativeInfinity;
            private float movingSpeed;
            internal bool HasParameters;
            internal readonly float[] OriginalParameters = new float[TravelAnimation.Parameters.Length];
            internal readonly Transform[] Bones;
            internal readonly Transform LeftWrist, RightWrist;
            /// <summary>
            /// Slots: 0 root, 1 spine, 2 left upper arm, 3 left forearm, 4 right upper arm, 5 right
            /// forearm; SweepArm relies on the upper arm being followed by its forearm.
            /// </summary>
            private readonly Quaternion[] original = new Quaternion[6], applied = new Quaternion[6];
            private bool hasRotations;
            internal Pose(PlayerMovement player)
            {
                var info = player.PlayerInfo;
                Heading = player.transform.forward;
                Transform leftForearm = null, rightForearm = null;
                // Searches inactive children too, matching bones by exact name; the upper arms are
                // taken as the forearms' parents.
                foreach (var item in info.BonesParent.GetComponentsInChildren<Transform>(true))
                    switch (item.name)
                    {
                        case "L_Forearm": leftForearm = item; break; case "R_Forearm": rightForearm = item; break;
                        case "L_Wrist": LeftWrist = item; break; case "R_Wrist": RightWrist = item; break;
                    }
                Bones = new[] { info.BonesParent, info.Spine1Bone, leftForearm ? leftForearm.parent : null, leftForearm,
                    rightForearm ? rightForearm.parent : null, rightForearm };
            }
            /// <summary>
            /// Records the resulting local rotation so RestoreRotations can tell whether anything
            /// rewrote the bone since.
            /// </summary>
            internal void SetRotation(int index, Quaternion world)
            {
                Bones[index].rotation = world; applied[index] = Bones[index].localRotation;
            }
            internal void ResetGait()
            {
                lastMoving = lastRunning = double.NegativeInfinity; movingSpeed = 0f;
            }
            internal Vector3 HorizontalVelocity(PlayerMovement player)
            {
                // Cached once per frame, so SetGait and FaceTravel in the same frame share one
                // value and one ground probe.
                if (velocityFrame != Time.frameCount)
                {
                    velocityFrame = Time.frameCount;
                    horizontalVelocity = player.isLocalPlayer ? player.Velocity
                        : TravelAnimation.ObserverVelocity(player, player.PlayerInfo.AsEntity.NetworkRigidbody.velocity);
                    horizontalVelocity.y = 0f;
                }
                return horizontalVelocity;
            }
            // Keeping the most recent gait briefly avoids flipping between idle and run
            // when movement updates arrive unevenly.
            internal float GetGaitSpeed(float speed, double now)
            {
                // Example: speed 5 at t=0 sets both timers and returns max(5,4)=5; speed 0.1 at
                // t=0.05 still returns 5; at t=0.15 it returns 0. Speed 2 at t=0.05 after running
                // returns 4, so the run holds for the grace time.
                if (speed >= IdleSpeed) { lastMoving = now; movingSpeed = speed; if (speed >= RunSpeed) lastRunning = now; }
                if (now - lastMoving > GaitGraceSeconds) return 0f;
                if (now - lastRunning <= GaitGraceSeconds) return Mathf.Max(movingSpeed, RunSpeed);
                return movingSpeed;
            }
            /// <summary>
            /// Each call takes a fresh snapshot as both original and applied, after the Update
            /// restore and the animator have run.
            /// </summary>
            internal void SaveRotations()
            {
                for (int i = 0; i < Bones.Length; i++)
                    if (Bones[i]) applied[i] = original[i] = Bones[i].localRotation;
                hasRotations = true;
            }
            /// <summary>
            /// The slide body is undone first, then the root position and bone rotations, each only
            /// when it still matches what was applied: within 0.001 units or 0.05 degrees. Anything
            /// the animator or other code changed since is left alone.
            /// </summary>
            internal void RestoreRotations()
            {
                LowPose?.RestoreSlideBody();
                if (movedRoot && Bones[0] && (Bones[0].localPosition - posedRootPosition).sqrMagnitude < 0.000001f)
                    Bones[0].localPosition = originalRootPosition;
                movedRoot = false;
                if (!hasRotations) return;
                for (int i = 0; i < Bones.Length; i++)
                    if (Bones[i] && Quaternion.Angle(Bones[i].localRotation, applied[i]) < 0.05f)
                        Bones[i].localRotation = original[i];
                hasRotations = false;
            }
            /// <summary>
            /// Rotates the root about the player's position by the slide rotation relative to the
            /// current facing, laying the body along the slide.
            /// </summary>
            internal void AlignSlide(PlayerMovement player)
            {
                var root = Bones[0];
                var flatten = CrouchSlide.SlideRotation(player) * Quaternion.Inverse(player.transform.rotation);
                var pivot = player.transform.position;
                // The original is only taken on the first move of a frame, so LowerBody and
                // AlignSlide can stack without overwriting it.
                if (!movedRoot) originalRootPosition = root.localPosition;
                root.position = pivot + flatten * (root.position - pivot);
                SetRotation(0, flatten * root.rotation);
                posedRootPosition = root.localPosition;
                movedRoot = true;
            }
            /// <summary>
            /// Lowers the root by drop world units along world up; a negative value raises it.
            /// </summary>
            internal void LowerBody(float drop)
            {
                var root = Bones[0];
                if (!movedRoot) originalRootPosition = root.localPosition;
                root.position -= Vector3.up * drop;
                posedRootPosition = root.localPosition;
                movedRoot = true;
            }
        }
        /// <summary>
        /// Speeds in world units per second: below IdleSpeed is idle, RunSpeed picks run, and above
        /// SprintSpeed the sprint lean builds.
        /// </summary>
        private const float IdleSpeed = 0.2f, RunSpeed = 4f, SprintSpeed = 20f;
        private const double GaitGraceSeconds = 0.1;
        /// <summary>
        /// A 180-degree reversal on the ground takes 1/12 s, about 0.083 s.
        /// </summary>
        private const float GroundTurnDegreesPerSecond = 2160f;
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "LateUpdate")]
        private static void FaceTravel(PlayerMovement __instance)
        {
            var player = __instance; var info = player.PlayerInfo;
            // A crouched player in the air is lowered by the stance's drop, except while a flip
            // animation plays.
            if (Plugin.MovementEnabled && CrouchSlide.Mode(player) == Stance.Crouched
                && CrouchSlide.AirPoseDrop(player) is float airPoseDrop && airPoseDrop > 0f && info.BonesParent
                && !(Poses.TryGetValue(player, out var mobilePose) && (mobilePose.LowPose?.PlayingFlip ?? false)))
                Poses.GetValue(player, static value => new Pose(value)).LowerBody(airPoseDrop);
            if (Plugin.MovementEnabled && player.DiveType == DiveType.Backflip && player.DivingState != DivingState.NotDiving
                && player.IsVisible && !player.IsKnockedOutOrRecovering && !player.IsRespawningOrDrowning && info
                && info.BonesParent && info.HipBone && info.ChestBone && player.DivingCollider.enabled)
            {
                var collider = player.DivingCollider;
                // Spine runs from hip to chest; its alignment with the collider's forward picks
                // how much of the height correction applies.
                var spine = info.ChestBone.position - info.HipBone.position;
                // Preparation and cleanup have no diving-collider parity: hold the signed height constant while the spine rolls.
                float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.9f, Mathf.Abs(Vector3.Dot(spine.normalized, collider.transform.forward))));
                // Example: |dot| 0.675 maps to 0.5 through InverseLerp and SmoothStep, so half the
                // offset applies; at 0.45 or below nothing does.
                if (blend > 0f)
                {
                    // Lowering by this height moves the hip-chest midpoint onto the diving
                    // collider's centre height.
                    float height = ((info.HipBone.position + info.ChestBone.position) * .5f).y
                        - collider.transform.TransformPoint(collider.center).y;
                    Poses.GetValue(player, static value => new Pose(value)).LowerBody(height * blend);
                }
            }
            var mode = CrouchSlide.Mode(player);
            // Swing aiming only passes the gate while sliding with an item that was latched
            // earlier and one of the listed forms or item states is active.
            bool allowSwingAim = info && (info.NetworkedEquippedItemResetDueToFinishedItemUse
                || info.IsInJumboBurgerGiantForm || info.IsSmokeBombInvisibilityActive)
                && mode == Stance.Sliding
                && Poses.TryGetValue(player, out var itemPose) && itemPose.SlidingWithItem;
            if (!Ordinary(player, allowSwingAim))
            {
                // Sprint weight and heading reset so the next travel starts from the body's
                // current facing.
                if (Poses.TryGetValue(player, out var p))
                { p.Sprint = 0f; p.Heading = player.transform.forward; }
                return;
            }
            var pose = Poses.GetValue(player, static value => new Pose(value));
            if (mode == Stance.Sliding)
            {
                // Rotations are saved before the slide body and alignment so the next restore can
                // undo them; the item flag latches through |= until SetGait clears it.
                pose.SaveRotations();
                pose.SlidingWithItem |= UsesTravelPose(info.Inventory);
                if (pose.SlidingWithItem) pose.LowPose?.ApplySlideBody(info);
                pose.AlignSlide(player);
                return;
            }
            var velocity = pose.HorizontalVelocity(player);
            float speed = velocity.magnitude;
            // Below idle speed the heading is left as it was, so the body keeps facing its last
            // travel direction.
            if (speed >= IdleSpeed)
            {
                float target = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
                float heading = Mathf.Atan2(pose.Heading.x, pose.Heading.z) * Mathf.Rad2Deg;
                // On the ground the turn is limited to the rate constant, and in the air the
                // heading snaps to travel.
                float turn = player.IsGrounded
                    ? Mathf.MoveTowardsAngle(heading, target, GroundTurnDegreesPerSecond * Time.deltaTime) : target;
                pose.Heading = Quaternion.Euler(0f, turn, 0f) * Vector3.forward;
            }
            pose.SaveRotations();
            var root = pose.Bones[0];
            // Yaw from the flattened character forward to the heading, applied about world up to
            // the root.
            float yaw = Vector3.SignedAngle(
                Vector3.ProjectOnPlane(player.transform.forward, Vector3.up), pose.Heading, Vector3.up);
            pose.SetRotation(0, Quaternion.AngleAxis(yaw, Vector3.up) * root.rotation);
            // Crouch, slide and mobile item gestures get the facing but no sprint lean.
            if (mode != Stance.Standing || MobileItemGesture(info.Inventory)) { pose.Sprint = 0f; return; }
            // The weight moves at 8 per second toward 1 above SprintSpeed, reaching full in 0.125
            // s; in the air it drops straight to 0.
            pose.Sprint = player.IsGrounded ? Mathf.MoveTowards(pose.Sprint, speed > SprintSpeed ? 1f : 0f, 8f * Time.deltaTime) : 0f;
            if (pose.Sprint <= 0f) return;
            var right = Vector3.Cross(Vector3.up, pose.Heading).normalized;
            // Pitches the spine forward by up to 32 degrees about the heading's right axis, scaled
            // by sprint weight.
            if (pose.Bones[1]) pose.SetRotation(1, Quaternion.AngleAxis(32f * pose.Sprint, right) * pose.Bones[1].rotation);
            SweepArm(2, pose.LeftWrist, -1); SweepArm(4, pose.RightWrist, 1);
            void SweepArm(int index, Transform wrist, int side)
            {
                var upper = pose.Bones[index]; var forearm = pose.Bones[index + 1];
                if (!upper || !forearm || !wrist) return;
                // Arms point back behind the heading and out by 0.22 toward their own side; upper
                // arms tilt down by 0.33 and forearms up by 0.08.
                var armDirection = -pose.Heading + side * .22f * right;
                Aim(index, forearm, armDirection - .33f * Vector3.up);
                // The forearm is aimed after its upper arm so the wrist position already reflects
                // the upper arm's new rotation.
                Aim(index + 1, wrist, armDirection + .08f * Vector3.up);
            }
            void Aim(int index, Transform child, Vector3 direction)
            {
                var bone = pose.Bones[index];
                // The rotation that turns the current bone-to-child vector onto the target,
                // blended from none by the sprint weight.
                var delta = Quaternion.FromToRotation(child.position - bone.position, direction);
                pose.SetRotation(index, Quaternion.Slerp(Quaternion.identity, delta, pose.Sprint) * bone.rotation);
            }
        }
    }
}
