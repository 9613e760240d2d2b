/*
 * Harmony patches that keep movement normal while some handheld items are aimed or used. A postfix
 * on CrouchSlide's ItemBlocksMovement clears its result when AllowsNormalMovement accepts the
 * effective item. DiveItemUse rewrites the single DivingState read in four PlayerInventory
 * methods, so that during a regular dive, with movement enabled and a mobile handheld equipped,
 * those methods see NotDiving.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace SourceGolf
{
    // Lets mobile handheld items and the spring boots keep normal movement
    // while they are aimed or used.
    [HarmonyPatch]
    static class ItemMovement
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CrouchSlide), "ItemBlocksMovement")]
        static void AllowMovementDuringUse(PlayerMovement p, ref bool __result)
        {
            // Only a blocking result is overridden; the postfix never turns a free result into a
            // blocked one.
            if (__result && AllowsNormalMovement(p.PlayerInfo.Inventory)) __result = false;
        }

        /// <summary>
        /// Whether the player may move normally while the equipped item is aimed or used.
        /// </summary>
        internal static bool AllowsNormalMovement(PlayerInventory inventory)
        {
            // With nothing in use or aimed there is nothing to block.
            if (!inventory.IsUsingItemAtAll && !inventory.IsAimingItem) return true;
            // The effective item: promotion (e.g. placing a ball on the tee) uses
            // the promoted item, and the server validates the promoted slot.
            var item = inventory.GetEffectivelyEquippedItem(true);
            return IsMobileHandheld(item) || item == ItemType.SpringBoots;
        }

        /// <summary>Does the item aim or carry you as well as leaving the slot reusable?</summary>
        internal static bool IsMobileHandheld(ItemType item) => item == ItemType.SnowShovel ||
            item == ItemType.BingBong || item == ItemType.Baguette ||
            item == ItemType.Shillelagh || item == ItemType.BallScanner ||
            item == ItemType.GolfCart || item == ItemType.Ramps;
    }

    [HarmonyPatch]
    static class DiveItemUse
    {
        /// <summary>
        /// Two targets are local functions found by their name prefix; Single throws if none or
        /// several match, which fails the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(PlayerInventory));
            yield return AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.CanUseEquippedItem));
            yield return AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.LocalPlayerInformDivingStateChanged));
            yield return methods.Single(m => m.Name.StartsWith("<LocalPlayerUpdateIsEquipmentForceHidden>g__ShouldBeHidden|"));
            yield return methods.Single(m => m.Name.StartsWith("<UpdateIsAimingItem>g__ShouldAim|"));
        }

        private static DivingState InventoryDiveState(PlayerMovement player)
        {
            var state = player.DivingState;
            // Only regular dives are masked, and only with movement enabled; other dive types
            // return the real state.
            if (state == DivingState.NotDiving || player.DiveType != DiveType.Regular || !Plugin.MovementEnabled) return state;
            var item = player.PlayerInfo.Inventory.GetEffectivelyEquippedItem(true);
            return ItemMovement.IsMobileHandheld(item) ? DivingState.NotDiving : state;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var getter = AccessTools.PropertyGetter(typeof(PlayerMovement), nameof(PlayerMovement.DivingState));
            var replacement = AccessTools.Method(typeof(DiveItemUse), nameof(InventoryDiveState));
            var reads = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(getter))
                {
                    // The getter call becomes a static call to InventoryDiveState, which takes the
                    // same PlayerMovement from the stack, so no other instruction changes.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    reads++;
                }
                yield return instruction;
            }
            // Each target must read DivingState exactly once; any other count fails the patch
            // instead of leaving a method partly rewritten.
            if (reads != 1) throw new System.InvalidOperationException("Unexpected dive check in " + original);
        }
    }
}
