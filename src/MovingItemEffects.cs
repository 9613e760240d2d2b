/*
 * Harmony patches that align cart boarding and flash camera aiming with the local player's modded
 * movement, acting only while movement is enabled. Spawning a cart for the local player clears the
 * inventory's reserved cart and marks it as waiting. Taking the driver's seat from a reservation
 * records the rider's position, velocity and, while sliding, the slide rotation in the static
 * boarding field. The reservation prefixes then overwrite the position, rotation and velocity
 * being applied and sent with that record. A transpiler aims the flash camera cone along the
 * camera while the player is not standing or is diving. BodyCapsule turns the upright or diving
 * collider into capsule endpoints.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SourceGolf
{
    /// <summary>Keeps cart boarding and item use consistent with the rider's modded movement state.</summary>
    [HarmonyPatch]
    static class MovingItemEffects
    {
        /// <summary>
        /// Private members of the game types are bound once through reflection and invoked as
        /// delegates.
        /// </summary>
        static readonly System.Action<PlayerInventory, bool> SetWaiting = AccessTools.MethodDelegate<System.Action<PlayerInventory, bool>>(AccessTools.PropertySetter(typeof(PlayerInventory), "IsWaitingToEnterPlacedGolfCart"), null, true);
        static readonly AccessTools.FieldRef<PlayerInventory, GolfCartInfo> ReservedCart = AccessTools.FieldRefAccess<PlayerInventory, GolfCartInfo>("reservedGolfCart");
        static readonly System.Action<PlayerMovement, bool, bool> SetBootsFlight = AccessTools.MethodDelegate<System.Action<PlayerMovement, bool, bool>>(AccessTools.Method(typeof(PlayerMovement), "SetIsInSpringBootsJump"), null, true);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CourseManager), nameof(CourseManager.CmdSpawnGolfCartForLocalPlayer))]
        static void ExpectReservedCart()
        {
            var inventory = GameManager.LocalPlayerInventory;
            if (!Plugin.MovementEnabled || !inventory) return;
            ReservedCart(inventory) = null;
            SetWaiting(inventory, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.InformEnteredGolfCart))]
        static void FinishBootsFlight(PlayerMovement __instance)
        {
            // Entering a cart ends an active spring boots jump for the local player, so that jump
            // state does not continue into the ride.
            if (Plugin.MovementEnabled && __instance.isLocalPlayer && __instance.IsInSpringBootsJump)
                SetBootsFlight(__instance, false, false);
        }

        /// <summary>Records the rider's position, velocity and slide heading while taking the driver's seat.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.LocalPlayerSetSeat))]
        static void BeforeSeat(GolfCartInfo __instance, int seat, bool fromReservation, out Boarding __state)
        {
            // The previous record goes into __state and the field is reset. The finalizer restores
            // the previous record even if the seat call throws. The record is therefore live only
            // during LocalPlayerSetSeat, and ApplyApproach can only act on calls made inside it.
            __state = boarding;
            boarding = default;
            var movement = GameManager.LocalPlayerMovement;
            // Only the driver seat (0) taken from a reservation is recorded; otherwise Cart stays
            // null and both approach prefixes leave the game's data untouched.
            if (!Plugin.MovementEnabled || seat != 0 || !fromReservation || !movement) return;
            boarding.Cart = __instance;
            boarding.Position = movement.transform.position;
            // A grounded rider is lifted 0.2 units along the ground normal; on flat ground, y = 5
            // becomes 5.2.
            if (movement.IsGrounded) boarding.Position += movement.GroundData.normal * 0.2f;
            boarding.Velocity = movement.PlayerInfo.Rigidbody.linearVelocity;
            // SlideHeading stays null when not sliding, so ApplyApproach keeps the rotation the
            // game supplied.
            if (CrouchSlide.Mode(movement) == Stance.Sliding)
                boarding.SlideHeading = CrouchSlide.SlideRotation(movement);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.LocalPlayerSetSeat))]
        static void AfterSeat(Boarding __state) => boarding = __state;

        /// <summary>Substitutes the recorded boarding state into the driving seat reservation data.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.ApplyDrivingSeatReservationReceivedData))]
        static void ApplyApproach(GolfCartInfo __instance, ref Vector3 position, ref Quaternion rotation, ref Vector3 velocity)
        {
            if (boarding.Cart != __instance) return;
            position = boarding.Position;
            rotation = boarding.SlideHeading ?? rotation;
            velocity = boarding.Velocity;
        }
        /// <summary>
        /// The outgoing command gets the same substitution, so the values sent match the values
        /// applied locally.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GolfCartInfo), nameof(GolfCartInfo.CmdInformDrivingSeatReservationReceived))]
        static void SendApproach(GolfCartInfo __instance, ref Vector3 position, ref Quaternion rotation, ref Vector3 velocity) => ApplyApproach(__instance, ref position, ref rotation, ref velocity);

        /// <summary>
        /// After the single Transform.forward getter call, this inserts ldarg.0 and a call to
        /// FlashDirection. The stack then holds the native forward vector and the inventory, which
        /// FlashDirection consumes before returning its replacement. Any match count other than one
        /// throws while patching, which reaches PatchAll in Plugin.Awake, whose catch unpatches
        /// everything.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.CanHitWithFlashCamera))]
        static IEnumerable<CodeInstruction> FlashCone(IEnumerable<CodeInstruction> instructions)
        {
            var forward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
            int matches = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(forward))
                {
                    matches++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(MovingItemEffects), nameof(FlashDirection));
                }
            }
            if (matches != 1) throw new System.InvalidOperationException("Missing flash camera cone direction");
        }
        /// <summary>
        /// The parameter order mirrors the stack built by FlashCone: the native vector first, the
        /// instance pushed by ldarg.0 second.
        /// </summary>
        static Vector3 FlashDirection(Vector3 native, PlayerInventory inventory)
        {
            var movement = inventory.PlayerInfo.Movement;
            // Only the local player's cone is redirected, and only while sliding or in another
            // non-standing stance, or while diving; all other cases keep the game's vector.
            if (Plugin.MovementEnabled && inventory.isLocalPlayer && GameManager.Camera && (CrouchSlide.Mode(movement) != Stance.Standing || movement.DivingState != DivingState.Standing))
                return GameManager.Camera.transform.forward;
            return native;
        }

        static Boarding boarding;
        struct Boarding
        {
            internal GolfCartInfo Cart;
            internal Vector3 Position, Velocity;
            internal Quaternion? SlideHeading;
        }
    }

    /// <summary>
    /// A capsule stored as two sphere centres, A and B, plus a radius.
    /// </summary>
    readonly struct BodyCapsule
    {
        internal readonly Vector3 A, B;
        internal readonly float Radius;
        BodyCapsule(Vector3 a, Vector3 b, float radius) { A = a; B = b; Radius = radius; }
        internal BodyCapsule Raised(float lift) => new BodyCapsule(A + Vector3.up * lift, B + Vector3.up * lift, Radius);
        internal BodyCapsule(Vector3 center, Vector3 axis, float height, float radius)
        {
            Radius = radius;
            // Each sphere centre lies half the height minus the radius from the centre. With
            // height 2 and radius 0.5, A and B sit 0.5 either side of the centre. A height below
            // twice the radius collapses both onto the centre through the Max.
            var segment = axis * Mathf.Max(0f, height * .5f - radius);
            A = center + segment;
            B = center - segment;
        }
        internal static BodyCapsule Prone(PlayerMovement p, Quaternion rotation)
        {
            var c = p.DivingCollider;
            // The diving collider is placed from the rigidbody position plus its rotated centre,
            // with its axis along the rotated forward, so it lies along the given facing.
            return new BodyCapsule(p.PlayerInfo.Rigidbody.position + rotation * c.center, rotation * Vector3.forward, c.height, c.radius);
        }

        internal static BodyCapsule Upright(PlayerMovement p)
        {
            var c = p.UprightCollider;
            // The upright capsule uses the collider's world-space centre and its transform's up
            // axis.
            return new BodyCapsule(c.transform.TransformPoint(c.center), c.transform.up, c.height, c.radius);
        }
    }
}
