/*
 * Checks how dash-jump stamina is spent, recharged and rewarded. It covers regular segments that
 * recharge over time and a reserve that only rewards fill. Standing sets a one-second recharge so
 * that elapsed time reads directly as stamina. DoubleJump spends one segment through an air jump.
 * The tests then call the game's knockout, target dummy, chip-in and course-spawn paths and read
 * DashJump's static totals. Because those totals are static, tests that need a clean reserve call
 * ResetSession or rely on fresh setup.
 */
using Mirror;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class StaminaTests : GameTest
    {
        static GameControls.GameplayActions Pad => PlayerInput.Controls.Gameplay;
        /// <summary>
        /// Press and release inside one step make a single tap.
        /// </summary>
        static void Jump() { Pad.Jump.Press(); Pad.Jump.Release(); }

        /// <summary>The range with the local player standing, recharging one segment per second.</summary>
        PlayerInfo Standing()
        {
            var player = Range();
            // One second per segment makes the arithmetic direct: 0.3 s of recharge adds 0.3.
            Plugin.Tuning.RechargeSeconds = 1f;
            GameScene.Steps(3);
            return player;
        }

        /// <summary>Jumps and jumps again in the air, spending one segment.</summary>
        static void DoubleJump()
        {
            Jump();
            // Five steps get the player off the ground, so the second press is an air jump; the
            // asserts that follow show the ground jump costs nothing.
            GameScene.Steps(5);
            Jump();
        }

        /// <summary>
        /// Rounds to whole fixed steps; at a 0.02 s step, 0.3 s becomes 15 steps.
        /// </summary>
        static void Seconds(float seconds) => GameScene.Steps(Mathf.RoundToInt(seconds / Time.fixedDeltaTime));

        [Fact]
        public void SpentSegmentRechargesOverTheRechargeTimeExceptWhileFrozen()
        {
            var player = Standing();
            DoubleJump();
            // Full is 2.0, as the cap at the end shows, and the air jump spent one.
            Assert.Equal(1.0, DashJump.Stamina, 5);
            Seconds(0.3f);
            Assert.Equal(1.3, DashJump.Stamina, 5);
            player.AsHittable.SetFrozenState(FrozenState.Frozen);
            Seconds(2f);
            // Frozen for 2 s the value holds at 1.3; after thawing, 0.5 s brings it to 1.8, and a
            // further second stops at the 2.0 cap rather than 2.8.
            Assert.Equal(1.3, DashJump.Stamina, 5);
            player.AsHittable.SetFrozenState(FrozenState.None);
            Seconds(0.5f);
            Assert.Equal(1.8, DashJump.Stamina, 5);
            Seconds(1f);
            Assert.Equal(2.0, DashJump.Stamina, 5);
        }

        [Fact]
        public void OwnBoostedKnockoutRefillsRegularStaminaThenTheReserve()
        {
            var player = Standing();
            var other = GameScene.AddRemotePlayer(new Vector3(5f, 0f, 0f), "Other", out _);
            DoubleJump();
            // Neither a plain knockout by the local player nor a boosted one made by the other
            // player changes stamina.
            player.Movement.RpcInformKnockedOutOtherPlayer(other, false);
            other.Movement.RpcInformKnockedOutOtherPlayer(player, true);
            Assert.Equal(1.0, DashJump.Stamina, 5);
            // The first boosted knockout tops regular stamina back to 2.0 and adds nothing to the
            // reserve; only the second, with regular full, adds a reserve segment.
            player.Movement.RpcInformKnockedOutOtherPlayer(other, true);
            Assert.Equal(2.0, DashJump.RegularStamina, 5);
            Assert.Equal(0.0, DashJump.RewardStamina);
            player.Movement.RpcInformKnockedOutOtherPlayer(other, true);
            Assert.Equal(1.0, DashJump.RewardStamina);
        }

        [Fact]
        public void TargetDummyHitsByTheLocalPlayerGiveASegment()
        {
            var player = Standing();
            var dummy = new GameObject("Dummy").AddComponent<TargetDummy>();
            var other = GameScene.CreatePlayer(new Vector3(5f, 0f, 0f), "Other");
            var ball = new GameObject("Ball").AddComponent<Hittable>();
            // The ball names the local player as its striker, so a hit with it counts as the local
            // player's.
            ball.ResponsibleSwingProjectilePlayer = player.AsGolfer;
            void Hit(System.Action hit, bool rewarded)
            {
                // Clearing the session before each hit keeps an earlier reward from masking a
                // missing one.
                DashJump.ResetSession();
                hit();
                Assert.Equal(rewarded ? 1.0 : 0.0, DashJump.RewardStamina);
            }
            Hit(() => dummy.OnWasHitByGolfSwing(player.AsGolfer), true);
            Hit(() => dummy.OnWasHitBySwingProjectile(ball), true);
            Hit(() => dummy.OnWasHitByItem(player.Inventory, ItemType.Shillelagh, 30f, false), true);
            Hit(() => dummy.OnWasHitByItem(player.Inventory, ItemType.Crossbow, 30f, false), true);
            // Among the item hits only the boomstick earns nothing, and a swing by the other
            // player earns nothing either.
            Hit(() => dummy.OnWasHitByItem(player.Inventory, ItemType.Boomstick, 30f, false), false);
            Hit(() => dummy.OnWasHitByRocketLauncherBackBlast(player.Inventory), true);
            Hit(() => dummy.OnWasHitByRocketDriverSwingPostHitSpin(player.AsGolfer), true);
            Hit(() => dummy.OnWasHitByGolfSwing(other.AsGolfer), false);
        }

        [Fact]
        public void OwnChipInFillsTheReserve()
        {
            var player = Standing();
            // A chip-in for any other guid, here one off from the local player's, leaves the
            // reserve empty.
            InfoFeed.Instance.RpcShowMessage(new InfoFeed.ChipInMessageData { playerGuid = player.PlayerId.Guid + 1 });
            Assert.Equal(0.0, DashJump.RewardStamina);
            InfoFeed.Instance.RpcShowMessage(new InfoFeed.ChipInMessageData { playerGuid = player.PlayerId.Guid });
            Assert.Equal(1.0, DashJump.RewardStamina);
        }

        [Fact]
        public void ReservePaysForAnAirJumpOnceRegularIsSpent()
        {
            var player = Standing();
            // A 1000 s recharge keeps regular stamina from refilling during the jumps; the 0.01
            // upper bound leaves room for that trickle of about a thousandth per second.
            Plugin.Tuning.RechargeSeconds = 1000f;
            InfoFeed.Instance.RpcShowMessage(new InfoFeed.ChipInMessageData { playerGuid = player.PlayerId.Guid });
            // Two regular segments pay for the first two air jumps and the reserve pays for the
            // third; each round waits up to 1000 steps to land.
            for (int i = 0; i < 3; i++)
            {
                DoubleJump();
                for (int j = 0; j < 1000 && !player.Movement.IsGrounded; j++) GameScene.Step();
            }
            Assert.InRange(DashJump.RegularStamina, 0.0, 0.01);
            Assert.InRange(DashJump.RewardStamina, 0.0, 0.01);
        }

        [Fact]
        public void FirstHoleClearsTheReserve()
        {
            var player = Standing();
            InfoFeed.Instance.RpcShowMessage(new InfoFeed.ChipInMessageData { playerGuid = player.PlayerId.Guid });
            // A course manager spawned at hole index 1 keeps the reserve; one spawned at index 0
            // clears it.
            foreach (int hole in new[] { 1, 0 })
            {
                var course = new GameObject("Course");
                course.AddComponent<NetworkIdentity>();
                course.AddComponent<CourseManager>().NetworkcurrentHoleCourseIndex = hole;
                NetworkServer.Spawn(course);
                Assert.Equal(hole == 0 ? 0.0 : 1.0, DashJump.RewardStamina);
            }
        }
    }
}
