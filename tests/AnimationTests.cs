/*
 * Checks how the player's animation is adjusted on top of the game's own. A Probe added after the
 * player records animator floats and bone poses in Update and LateUpdate. The tests compare those
 * readings against the game's movement state after Run drives 0.02-second frames. The cases cover
 * strafing, sprint lean, the slide and air-crouch offsets, a charging swing, and the double-jump
 * flip.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class AnimationTests : GameTest
    {

        /// <summary>
        /// Names of the animator float parameters compared as one array.
        /// </summary>
        static readonly string[] Locomotion = { "Input magnitude", "Smooth input right", "Smooth input forward",
            "Smoothed horizontal speed", "Movement local yaw", "Strafe strength" };
        /// <summary>
        /// Rounding to two places lets whole arrays be compared exactly.
        /// </summary>
        static float[] Floats(Animator animator) => Array.ConvertAll(Locomotion, name => (float)Math.Round(animator.GetFloat(name), 2));
        /// <summary>
        /// Searches inactive bones too and takes the first one with the given name.
        /// </summary>
        static Transform Bone(PlayerInfo player, string name) => player.BonesParent.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // Runs after the player's own Update and LateUpdate in each frame.
        sealed class Probe : MonoBehaviour
        {
            public Action Updated, Late;
            void Update() => Updated?.Invoke();
            void LateUpdate() => Late?.Invoke();
        }

        [Fact]
        public void StrafingRunsTheTravelGaitAndTurnsTheBodyToTravel()
        {
            var player = Range();
            var animator = player.AnimatorIo.Animator;
            float[] inUpdate = null, inLateUpdate = null;
            float rootYaw = 0f;
            var probe = new GameObject("Probe").AddComponent<Probe>();
            probe.Updated = () => inUpdate = Floats(animator);
            probe.Late = () => { inLateUpdate = Floats(animator); rootYaw = player.BonesParent.eulerAngles.y; };
            Gameplay.Move.SetValue(new Vector2(1f, 0f));
            Run(8);
            // Moving right, so the x velocity is the horizontal speed the animator should see.
            float speed = (float)Math.Round(player.Movement.Velocity.x, 2);
            // The run gait straight ahead, then the game's own strafe values back for the animator's pass.
            Assert.Equal(new[] { 1f, 0f, 1f, speed, 0f, 0f }, inUpdate);
            // Before the animator runs, right input 1, forward 0, local yaw 90 and full strafe
            // strength are put back.
            Assert.Equal(new[] { 1f, 1f, 0f, speed, 90f, 1f }, inLateUpdate);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, player.transform.eulerAngles.y), 2);
            // The player object still faces +z while the bone root is turned 90° toward +x, the
            // direction of travel.
            Assert.Equal(90f, rootYaw, 2);
        }

        [Fact]
        public void SprintingLeansTheSpineAndSweepsTheArmsBack()
        {
            var player = Range();
            Vector3 spineUp = default; float wrist = 0f, shoulder = 0f;
            var probe = new GameObject("Probe").AddComponent<Probe>();
            probe.Late = () =>
            {
                spineUp = player.Spine1Bone.up;
                wrist = Bone(player, "R_Wrist").position.z; shoulder = Bone(player, "R_UpperArm").position.z;
            };
            for (int i = 0; i < 8; i++)
            {
                // Friction takes 30 down to 25.2 per step, above the sprint speed of 20.
                player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 30f);
                Run(1);
            }
            // The spine's up axis leans 32° forward, so its z part is sin 32°, about 0.53.
            Assert.Equal(Mathf.Sin(32f * Mathf.Deg2Rad), spineUp.z, 2);
            // The right wrist must sit more than 0.3 behind the right shoulder along z.
            Assert.True(wrist < shoulder - 0.3f, $"wrist {wrist}, shoulder {shoulder}");
        }

        public enum Pose { Slide, AirCrouch }

        [Theory]
        [InlineData(Pose.Slide, false)]
        [InlineData(Pose.AirCrouch, true)]
        public void EachPoseIsUndoneBeforeTheNextUpdateOrFixedUpdate(Pose pose, bool physics)
        {
            var player = Range();
            var root = player.BonesParent;
            var crouch = Crouch;
            Run(1);
            if (pose == Pose.Slide)
            {
                // Facing +z, sliding toward +x: the body is laid along the slide.
                player.Rigidbody.linearVelocity = new Vector3(10f, 0f, 0f);
                crouch.Press();
                Run(2);
                Assert.Equal(Stance.Sliding, CrouchSlide.Mode(player.Movement));
                Assert.Equal(0f, Mathf.DeltaAngle(0f, player.transform.eulerAngles.y), 2);
                // The bone root turns 90° toward +x, the slide's direction, while the player
                // object keeps facing +z.
                Assert.Equal(90f, root.eulerAngles.y, 2);
            }
            else
            {
                Gameplay.Jump.Press(); Gameplay.Jump.Release();
                Run(3);
                // Crouching in the air lifts the feet by 1; the body drops by as much, keeping the head in place.
                crouch.Press();
                Run(1);
                Assert.Equal(Stance.Crouched, CrouchSlide.Mode(player.Movement));
                Assert.Equal(-1f, root.localPosition.y, 2);
            }
            // Either path must return the bone root to identity rotation and zero offset.
            if (physics) GameScene.Step(); else player.Movement.Update();
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, root.localRotation), 2);
            Assert.Equal(Vector3.zero, root.localPosition);
        }

        [Fact]
        public void AChargingSwingKeepsTheGamesLocomotionAndFacing()
        {
            var player = Range();
            var animator = player.AnimatorIo.Animator;
            animator.SetBool("Is charging swing", true);
            float[] inUpdate = null;
            var probe = new GameObject("Probe").AddComponent<Probe>();
            probe.Updated = () => inUpdate = Floats(animator);
            Gameplay.Move.SetValue(new Vector2(1f, 0f));
            Run(8);
            // While charging a swing, Update sees the game's strafe values rather than the
            // straight-ahead run gait, and the bone root is not turned.
            Assert.Equal(new[] { 1f, 1f, 0f, (float)Math.Round(player.Movement.Velocity.x, 2), 90f, 1f }, inUpdate);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, player.BonesParent.localRotation), 2);
        }

        [Fact]
        public void ADoubleJumpPlaysTheFlip()
        {
            var player = Range();
            var animator = player.AnimatorIo.Animator;
            var original = animator.runtimeAnimatorController;
            Run(1);
            Assert.True(player.Movement.IsGrounded);
            Gameplay.Jump.Press(); Gameplay.Jump.Release();
            Run(5);
            // A jump from the ground keeps the game's own controller.
            Assert.Same(original, animator.runtimeAnimatorController);
            Gameplay.Jump.Press(); Gameplay.Jump.Release();
            Run(1);
            // Only the air jump swaps in a controller that holds the flip clip and starts it in
            // the left-foot jump state.
            Assert.Contains(animator.runtimeAnimatorController.animationClips, clip => clip.name == "Player_Spring_Boots_Jump_Forward_L_Foot");
            Assert.Equal(Animator.StringToHash("Base Layer.In air.Jump.Left foot jump"), animator.GetCurrentAnimatorStateInfo(0).fullPathHash);
        }
    }
}
