/*
 * Lets the local player fire spring boots from a dedicated key, and from the jump or use key while
 * knocked down, sliding or in a regular dive. Every path ends in TryLaunch, which checks the
 * game's conditions, ends the knockdown or dive, and calls the game's own jump with the chosen
 * slot recorded in launching and launchSlot. SpringBootsSlot rewrites the game's boots check and
 * use routine to read SourceSlot and SourceHash, so boots that are not equipped can be spent. The
 * key handler is attached when the local player starts and detached when it stops.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SourceGolf
{
    [HarmonyPatch]
    internal static class SpringBoots
    {
        internal const string Name = "Use Spring Boots";

        /// <summary>
        /// Non-null only inside TryLaunch's try block, where it also blocks a second launch;
        /// launchSlot means something only while it is set.
        /// </summary>
        static PlayerInventory launching;
        static int launchSlot;
        static InputAction action;

        // Delegates to the game's private inventory and movement members.
        private static readonly Func<PlayerInventory, int, InventorySlot> Slot =
            AccessTools.MethodDelegate<Func<PlayerInventory, int, InventorySlot>>(
                AccessTools.Method(typeof(PlayerInventory), "GetEffectiveSlot"), null, true);
        private static readonly Func<PlayerMovement, bool> CanJump =
            AccessTools.MethodDelegate<Func<PlayerMovement, bool>>(
                AccessTools.Method(typeof(PlayerMovement), "CanJump"), null, true);
        private static readonly Action<PlayerMovement, bool> Launch =
            AccessTools.MethodDelegate<Action<PlayerMovement, bool>>(
                AccessTools.Method(typeof(PlayerMovement), "TriggerJumpInternal"), null, true);
        private static readonly Action<PlayerMovement, KnockoutState> SetKnockout =
            AccessTools.MethodDelegate<Action<PlayerMovement, KnockoutState>>(
                AccessTools.Method(typeof(PlayerMovement), "SetKnockOutState"), null, true);
        private static readonly Action<PlayerMovement> CancelImmunity =
            AccessTools.MethodDelegate<Action<PlayerMovement>>(
                AccessTools.Method(typeof(PlayerMovement), "CancelKnockoutImmunity"), null, true);
        private static readonly Action<PlayerMovement, DivingState> SetDive =
            AccessTools.MethodDelegate<Action<PlayerMovement, DivingState>>(
                AccessTools.Method(typeof(PlayerMovement), "SetDivingState"), null, true);

        /// <summary>
        /// While a launch is in progress, the launched slot stands in for the
        /// equipped one.
        /// </summary>
        internal static int SourceSlot(PlayerInventory inventory) =>
            inventory == launching ? launchSlot : inventory.EquippedItemIndex;

        /// <summary>
        /// Replaces GetEquippedItemUseHash in the boots routine, so the hash comes from the same
        /// slot that SourceSlot picks.
        /// </summary>
        internal static ulong SourceHash(PlayerInventory inventory) =>
            Slot(inventory, SourceSlot(inventory)).GetUsageValidationHash(-1);

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.OnStartLocalPlayer))]
        static void Bind()
        {
            // Unbinding first keeps QuickUse from being subscribed twice; FindAction with true
            // throws if the action is missing.
            Unbind();
            action = PlayerInput.Controls.asset.FindAction("Gameplay/" + Name, true);
            action.performed += QuickUse;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.OnStopLocalPlayer))]
        static void Unbind()
        {
            if (action != null) action.performed -= QuickUse;
            action = null;
        }

        private static void QuickUse(InputAction.CallbackContext context)
        {
            var info = GameManager.LocalPlayerInfo;
            if (!Plugin.MovementEnabled || info == null || !info.isLocalPlayer) return;
            var inventory = info.Inventory;
            // Boots are tried from the first slot that has them with uses left, equipped or not;
            // the loop returns after that one try, so later boots slots are not tried even if the
            // launch is refused.
            for (var index = 0; index < inventory.slots.Count; index++)
            {
                var slot = Slot(inventory, index);
                if (slot.itemType != ItemType.SpringBoots || slot.remainingUses <= 0) continue;
                // A bad key press should be free: if it cannot jump now, leave the item alone.
                TryLaunch(info.Movement, index);
                return;
            }
        }

        [HarmonyPrefix, HarmonyPriority(800), HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryTriggerJump))]
        static bool Jump(PlayerMovement __instance, ref bool __result)
        {
            // Priority 800 runs this prefix ahead of prefixes at normal priority on the jump.
            if (!Plugin.MovementEnabled || !__instance.isLocalPlayer) return true;
            // No other jump while a launch is in progress.
            if (launching != null) return false;
            // Only knocked-down, sliding or diving players launch from the jump key.
            if (!__instance.IsKnockedOutOrRecovering &&
                CrouchSlide.Mode(__instance) != Stance.Sliding && !RegularDive(__instance)) return true;
            var inventory = __instance.PlayerInfo.Inventory;
            var index = inventory.EquippedItemIndex;
            // From the jump key, only boots in the equipped slot launch; otherwise the game's jump
            // runs.
            if (Slot(inventory, index).itemType != ItemType.SpringBoots) return true;
            // Returning false skips the game's jump, and __result reports whether the launch
            // happened.
            __result = TryLaunch(__instance, index);
            return false;
        }

        // Using the equipped boots while down or diving launches as well.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.TryUseItem))]
        static bool UseWhileDown(PlayerInventory __instance, bool isAirhornReaction,
            ref bool shouldEatInput, ref bool __result)
        {
            // && binds tighter than ||, so this path needs movement enabled, the local player, a
            // real press, and either a knockdown or a regular dive.
            if (!Plugin.MovementEnabled || !__instance.isLocalPlayer || isAirhornReaction ||
                !__instance.PlayerInfo.Movement.IsKnockedOutOrRecovering &&
                !RegularDive(__instance.PlayerInfo.Movement)) return true;
            var index = __instance.EquippedItemIndex;
            if (Slot(__instance, index).itemType != ItemType.SpringBoots) return true;
            // Input is eaten even when the launch is refused, so the press does not fall through
            // to another use.
            shouldEatInput = true;
            __result = TryLaunch(__instance.PlayerInfo.Movement, index);
            return false;
        }

        private static bool RegularDive(PlayerMovement player) =>
            player.DivingState != DivingState.NotDiving && player.DiveType == DiveType.Regular;

        [HarmonyPrefix, HarmonyPriority(800), HarmonyPatch(typeof(ConditionalInputBuffer), nameof(ConditionalInputBuffer.Activate))]
        static bool JumpFromDive(ConditionalInputBuffer __instance, InputAction.CallbackContext context)
        {
            var player = GameManager.LocalPlayerMovement;
            // Only a Jump press during a regular dive with boots equipped is taken; every other
            // buffer activates as usual.
            if (!Plugin.MovementEnabled || !player || context.action != PlayerInput.Controls.Gameplay.Jump ||
                !RegularDive(player)) return true;
            var inventory = player.PlayerInfo.Inventory;
            var index = inventory.EquippedItemIndex;
            if (Slot(inventory, index).itemType != ItemType.SpringBoots) return true;
            // Drop the buffered jump so it does not fire after the launch.
            __instance.Cancel();
            TryLaunch(player, index);
            // Returning false leaves the buffer unactivated even when the launch is refused.
            return false;
        }

        private static bool TryLaunch(PlayerMovement player, int index)
        {
            // A jump triggered from inside a launch cannot start a second one.
            if (launching != null) return false;
            var info = player.PlayerInfo;
            var inventory = info.Inventory;
            var slot = Slot(inventory, index);
            // Mirrors the game's checks for using an item; on a course, boots stay unusable until
            // the pre-match countdowns are over, while the driving range skips that check.
            if (slot.itemType != ItemType.SpringBoots || slot.remainingUses <= 0 || inventory.IsUsingSpringBoots ||
                info.AsGolfer.IsMatchResolved || info.AsSpectator.IsSpectating ||
                info.IsInJumboBurgerGiantForm || !info.AsGolfer.CanInterruptSwing() ||
                RadialMenu.IsVisible || !player.IsVisible || player.IsRespawningOrDrowning ||
                info.ActiveGolfCartSeat.IsValid() || info.AsHittable.FrozenState == FrozenState.Enabled ||
                !SingletonBehaviour<DrivingRangeManager>.HasInstance && CourseManager.MatchState <= MatchState.PreMatchCountdowns) return false;
            var knockedDown = player.IsKnockedOutOrRecovering;
            // Only regular dives may be interrupted by a launch.
            var diving = RegularDive(player);
            // Any dive other than a regular one refuses outright.
            if (player.DivingState != DivingState.NotDiving && !diving) return false;
            var item = inventory.GetEffectivelyEquippedItem(true);
            // These items may not be interrupted once in use.
            if (inventory.IsUsingItemAtAll && (item == ItemType.Crossbow ||
                item == ItemType.InstaLearning)) return false;
            // A diver must have room to stand upright before the dive is ended.
            if (diving && !CrouchSlide.FitsUpright(player, false, false, 0f)) return false;
            // Knocked-down and diving players skip CanJump, because their states are cleared just
            // before the jump.
            if (!knockedDown && !diving && !CanJump(player)) return false;

            var sliding = !knockedDown && CrouchSlide.Mode(player) == Stance.Sliding;
            // Filled by IsSlideTakeoff and applied after the jump.
            float landingLift = 0f;
            // A slide launches only from its takeoff and only if the player fits upright.
            if (sliding && (!CrouchSlide.IsSlideTakeoff(player, out landingLift) ||
                !CrouchSlide.FitsUpright(player, true, false, landingLift))) return false;

            // While launching, the game's spring boots checks read the launched
            // slot instead of the equipped one.
            launching = inventory;
            launchSlot = index;
            // The finally clears launching even if a step throws, so later launches and the boots
            // checks go back to the equipped slot.
            try
            {
                // States are cleared before the jump call, so the game's jump does not see a
                // knocked-down or diving player.
                if (knockedDown) SetKnockout(player, KnockoutState.None);
                if (diving) SetDive(player, DivingState.NotDiving);
                Launch(player, false);
                // Drop the immunity left over from the knockout the launch ended.
                var immunity = player.KnockoutImmunityStatus;
                // Immunity is cancelled only when the jump actually became a spring boots jump and
                // the immunity has the Invalid color.
                if (knockedDown && player.IsInSpringBootsJump && immunity.hasImmunity &&
                    immunity.color == KnockOutVfxColor.Invalid) CancelImmunity(player);
                if (sliding) CrouchSlide.ApplyLandingLift(player, landingLift);
                return true;
            }
            finally { launching = null; }
        }
    }

    /// <summary>
    /// Rewrites the boots use check and its routine so that both read the launch slot.
    /// </summary>
    [HarmonyPatch]
    static class SpringBootsSlot
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(PlayerInventory));
            yield return methods.Single(m => m.Name.StartsWith("<TryUseSpringBoots>g__CanUseSpringBoots|",
                StringComparison.Ordinal));
            var routine = methods.Single(m => m.Name.StartsWith("<TryUseSpringBoots>g__UseSpringBootsRoutine|",
                StringComparison.Ordinal));
            // The routine is an iterator, so its body lives in the enumerator's MoveNext, and that
            // is the method patched.
            yield return AccessTools.EnumeratorMoveNext(routine);
        }

        // Outside a launch request these identical reads still refer to the
        // inventory's live selection and hash.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var index = AccessTools.PropertyGetter(typeof(PlayerInventory), nameof(PlayerInventory.EquippedItemIndex));
            var hash = AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.GetEquippedItemUseHash));
            var indexReads = 0;
            var hashReads = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(index))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SpringBoots), nameof(SpringBoots.SourceSlot));
                    indexReads++;
                }
                else if (instruction.Calls(hash))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SpringBoots), nameof(SpringBoots.SourceHash));
                    hashReads++;
                }
                yield return instruction;
            }
            // Each target must contain exactly one slot read, and only MoveNext a hash read; any
            // other count fails the patch.
            if (indexReads != 1 || hashReads != (original.Name == "MoveNext" ? 1 : 0))
                throw new InvalidOperationException("Unexpected Spring Boots slot reads in " + original);
        }
    }
}
