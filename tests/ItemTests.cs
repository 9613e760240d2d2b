/*
 * Checks how held items behave alongside the modded movement on the driving range. Each test gets
 * a player from Range and gives it an item through the inventory. It then presses gameplay actions
 * and advances frames or physics steps, and asserts on velocity, aiming and hidden-equipment
 * flags, or on what a placed golf cart was sent. The theories pair each case with its expected
 * result, so one method covers both outcomes.
 */
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class ItemTests : GameTest
    {

        [Theory]
        [InlineData(ItemType.SnowShovel, 5.04f)]
        [InlineData(ItemType.FlashCamera, 5.2f)]
        public void AimingAMobileHandheldKeepsModdedMovement(ItemType item, float expected)
        {
            var player = Range();
            player.Inventory.AddItem(item);
            Gameplay.Aim.Press();
            // Two frames let the aim press take effect, and the assert makes sure the velocity
            // check below really runs with the item aimed.
            Run(2);
            Assert.True(player.Inventory.IsAimingItem);
            // The velocity is set directly to 6 along +z, so one physics step shows only the
            // deceleration the aimed item allows.
            player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 6f);
            GameScene.Step();
            // Ground friction (6 -> 5.04) while the shovel is aimed; the stock drag (6 -> 5.2) for the camera.
            Assert.Equal(expected, player.Movement.Velocity.z, 2);
        }

        [Theory]
        [InlineData(DiveType.Regular, true)]
        [InlineData(DiveType.Rocket, false)]
        public void ARegularDiveLeavesAMobileHandheldUsable(DiveType type, bool usable)
        {
            var player = Range();
            var inventory = player.Inventory;
            inventory.AddItem(ItemType.SnowShovel);
            Gameplay.Dive.Press();
            Assert.Equal(DivingState.ActiveAndControllable, player.Movement.DivingState);
            // The dive type is changed after the dive has already started, so the same active dive
            // is tried as regular and as rocket.
            player.Movement.NetworkdiveType = type;
            Gameplay.Aim.Press();
            Run(2);
            // This is called before the asserts, which expect IsEquipmentForceHidden to be the
            // inverse of usable.
            inventory.LocalPlayerUpdateIsEquipmentForceHidden();
            Assert.Equal(DivingState.ActiveAndControllable, player.Movement.DivingState);
            Assert.Equal(usable, inventory.CanUseEquippedItem());
            Assert.Equal(usable, inventory.IsAimingItem);
            Assert.Equal(!usable, inventory.IsEquipmentForceHidden);
        }

        // A slide hands its heading to the seat; otherwise the cart keeps the rotation it was placed with.
        [Theory]
        [InlineData(true, 90f)]
        [InlineData(false, 0f)]
        public void ACartPlacedOnTheMoveTakesTheRiderIntoTheDriverSeat(bool sliding, float yaw)
        {
            var player = Range();
            var inventory = player.Inventory;
            inventory.AddItem(ItemType.GolfCart);
            // Grounded, facing +z and travelling +x.
            GameScene.Step();
            // The player faces +z but moves at 10 along +x, so the heading and the travel
            // direction differ by 90 degrees; that difference is the 90 degree yaw the sliding
            // case expects.
            player.Rigidbody.linearVelocity = new Vector3(10f, 0f, 0f);
            if (sliding) Crouch.Press();
            // Three steps let the crouch become a slide at this speed, and the assert confirms the
            // stance matches the case before the yaw is checked.
            GameScene.Steps(3);
            Assert.Equal(sliding, CrouchSlide.Mode(player.Movement) == Stance.Sliding);
            Vector3 position = player.transform.position, velocity = player.Movement.Velocity;

            Gameplay.UseItem.Press();
            // Right after the press the rider is waiting to enter, and no cart is reserved yet.
            Assert.True(inventory.IsWaitingToEnterPlacedGolfCart);
            Assert.Null(inventory.ReservedGolfCart);
            var cart = Object.FindObjectOfType<GolfCartInfo>();
            // The reservation arrives on the next frame, before any physics step.
            GameScene.Frame(0.001f);

            Assert.Equal(cart, player.ActiveGolfCartSeat.cart);
            var sent = Assert.Single(cart.SentReservations);
            // The sent position sits 0.2 above where the rider stood. The cart is then placed at
            // exactly the sent pose and carries the rider's captured velocity.
            Assert.Equal(position + new Vector3(0f, 0.2f, 0f), sent.position);
            Assert.Equal(velocity, sent.velocity);
            Assert.Equal(yaw, sent.rotation.eulerAngles.y, 2);
            Assert.Equal(sent.position, cart.transform.position);
            Assert.Equal(sent.rotation, cart.transform.rotation);
            Assert.Equal(velocity, cart.Velocity);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void TheFlashConeFollowsTheCameraWhileDiving(bool diving, bool hits)
        {
            var player = Range();
            if (diving) Gameplay.Dive.Press();
            Assert.Equal(diving, player.Movement.DivingState != DivingState.NotDiving);
            // The body faces +z, the camera +x; the target is straight along the camera.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, player.transform.eulerAngles.y), 2);
            // The orbit yaw of 90 points the camera along +x while the body stays at 0.
            // UpdateCurrent applies the new yaw before the cone test.
            GameScene.Orbit.SetYaw(90f);
            CameraModuleController.UpdateCurrent();
            // The target is five units along +x from the head bone, in front of the camera but 90
            // degrees off the body. Only a cone that follows the camera can reach it.
            var target = player.HeadBone.position + new Vector3(5f, 0f, 0f);
            Assert.Equal(hits, player.Inventory.CanHitWithFlashCamera(target));
        }
    }
}
