/*
 * Checks that spring boots fire from their own key, from jump, and from use-item, including while
 * the player is knocked down, diving or sliding. It also checks that nothing fires without loaded
 * boots or before play begins. Each test builds a player on the range or in a joined lobby, gives
 * it boots with a set number of uses, and taps an input. AssertFired is then checked right after
 * the tap. Land walks the player back to a grounded, idle state between firings.
 */
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SourceGolf.Tests
{
    public class SpringBootsTests : GameTest
    {
        /// <summary>
        /// Looked up by name in the control asset rather than taken from the generated gameplay
        /// actions, so FindAction yields null if no such binding exists.
        /// </summary>
        static InputAction BootsKey => PlayerInput.Controls.asset.FindAction("Gameplay/" + SpringBoots.Name);

        PlayerInfo Standing()
        {
            var player = Range();
            // Three steps let the player come to rest on the range floor before anything is
            // pressed.
            GameScene.Steps(3);
            return player;
        }

        static void AssertFired(PlayerInfo player, int slot, int usesLeft)
        {
            Assert.True(player.Movement.IsInSpringBootsJump);
            // Exact equality holds only because this runs right after the tap, before another step
            // lets gravity change the vertical speed.
            Assert.Equal(GameManager.ItemSettings.SpringBootsJumpUpwardsSpeed, player.Rigidbody.linearVelocity.y);
            Assert.Equal(usesLeft, player.Inventory.slots[slot].remainingUses);
        }

        static void Land(PlayerInfo player)
        {
            var movement = player.Movement;
            // Steps until the player is grounded with no dive, knockout or boots jump still
            // active, so the next action starts from rest; after 600 frames it stops without
            // failing and leaves the caller's asserts to notice.
            for (int i = 0; i < 600 && (!movement.IsGrounded || movement.DivingState != DivingState.NotActive
                || movement.IsKnockedOutOrRecovering || player.Inventory.IsUsingSpringBoots); i++) GameScene.Frame();
        }

        [Fact]
        public void KeyFiresBootsThatAreNotEquipped()
        {
            var player = Standing();
            player.Inventory.AddItem(ItemType.Shillelagh);
            // The empty pair comes first: the key must skip it and spend from the loaded pair
            // while slot 0 stays equipped with its use intact.
            player.Inventory.AddItem(ItemType.SpringBoots, 0);
            int boots = player.Inventory.AddItem(ItemType.SpringBoots, 2);
            Tap(BootsKey);
            AssertFired(player, boots, 1);
            Assert.Equal(0, player.Inventory.EquippedItemIndex);
            Assert.Equal(1, player.Inventory.slots[0].remainingUses);
        }

        [Fact]
        public void JumpFiresEquippedBootsWhileKnockedDownSlidingOrDiving()
        {
            // Dropped from 3 m, so the first Land also waits out the fall before any firing.
            var player = Range(new Vector3(0f, 3f, 0f));
            var movement = player.Movement;
            int boots = player.Inventory.AddItem(ItemType.SpringBoots, 3);
            Land(player);

            movement.KnockOut();
            Tap(Gameplay.Jump);
            AssertFired(player, boots, 2);
            Assert.False(movement.IsKnockedOutOrRecovering);
            // Firing ends the knockout and leaves no knockout immunity behind.
            Assert.False(movement.KnockoutImmunityStatus.hasImmunity);
            Land(player);

            Tap(Gameplay.Dive);
            // Two steps let the dive start before the jump cancels it.
            GameScene.Steps(2);
            Tap(Gameplay.Jump);
            AssertFired(player, boots, 1);
            Assert.Equal(DivingState.NotActive, movement.DivingState);
            Land(player);

            // A 10 m/s run gives the crouch enough speed to begin a slide instead of a plain
            // crouch.
            player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 10f);
            Crouch.Press();
            GameScene.Step();
            Assert.Equal(Stance.Sliding, CrouchSlide.Mode(movement));
            Tap(Gameplay.Jump);
            AssertFired(player, boots, 0);
        }

        [Fact]
        public void UseFiresEquippedBootsWhileKnockedDownOrDiving()
        {
            var player = Standing();
            var movement = player.Movement;
            int boots = player.Inventory.AddItem(ItemType.SpringBoots, 2);
            movement.KnockOut();
            Tap(Gameplay.UseItem);
            AssertFired(player, boots, 1);
            Assert.False(movement.IsKnockedOutOrRecovering);
            Land(player);

            Tap(Gameplay.Dive);
            GameScene.Steps(2);
            Tap(Gameplay.UseItem);
            AssertFired(player, boots, 0);
            Assert.Equal(DivingState.NotActive, movement.DivingState);
        }

        [Fact]
        public void NothingFiresWithoutBoots()
        {
            var player = Standing();
            var movement = player.Movement;
            // Boots with no uses left count as none: the key does nothing, and jump while knocked
            // out leaves the knockout in place.
            player.Inventory.AddItem(ItemType.SpringBoots, 0);
            player.Inventory.AddItem(ItemType.Shillelagh);
            Tap(BootsKey);
            Assert.False(movement.IsInSpringBootsJump);
            Assert.True(movement.IsGrounded);
            movement.KnockOut();
            Tap(Gameplay.Jump);
            Assert.True(movement.IsKnockedOutOrRecovering);
        }

        [Fact]
        public void KeyIsRefusedUntilThePreMatchCountdownsEnd()
        {
            // The lobby carries the member version and a rules value encoded from default tuning;
            // three frames after joining, movement must be enabled.
            JoinOwnersLobby(
                new BEosAttribute(SessionRules.MemberKey, SessionRules.MemberVersion, LobbyAttributeVisibility.Public),
                new BEosAttribute("SOURCE_GOLF_RULES", new MovementTuning().Encode(), LobbyAttributeVisibility.Public));
            var me = GameManager.LocalPlayerInfo;
            Frames(3);
            Assert.True(Plugin.MovementEnabled);
            int boots = me.Inventory.AddItem(ItemType.SpringBoots, 1);

            // During the countdowns the key fires nothing and spends nothing, so the single use is
            // still there to fire once play begins.
            CourseManager.MatchState = MatchState.PreMatchCountdowns;
            Tap(BootsKey);
            Assert.False(me.Movement.IsInSpringBootsJump);
            CourseManager.MatchState = MatchState.Playing;
            Tap(BootsKey);
            AssertFired(me, boots, 0);
        }
    }
}
