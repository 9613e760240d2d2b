/*
 * Calls DashJump's rewards when the local player lands a knockout, hits a target dummy on the
 * driving range, or chips in. Knockouts are recognised indirectly: a prefix on the knockout
 * notification records the local recipient when a speed boost is to be added, the AddStatusEffect
 * postfix rewards a SpeedBoost added to that same player, and a finalizer restores the earlier
 * value. Every dummy hit, whether from a swing, projectile, item, back blast or spin, goes through
 * RewardDummyHit.
 */
using HarmonyLib;
using System.Threading;

namespace SourceGolf
{
    // Rewards the local player for knockouts, target dummy hits on the
    // driving range and chip-ins.
    [HarmonyPatch]
    internal static class KnockoutReward
    {
        private const string KnockoutNotification = "UserCode_RpcInformKnockedOutOtherPlayer__PlayerInfo__Boolean";

        /// <summary>
        /// Saved and restored around each notification, so a nested call leaves the outer value
        /// intact.
        /// </summary>
        private static readonly AsyncLocal<PlayerMovement> Recipient = new AsyncLocal<PlayerMovement>();

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), KnockoutNotification)]
        static void Begin(PlayerMovement __instance, bool addSpeedBoost, out PlayerMovement __state)
        {
            __state = Recipient.Value;
            // Null when the boost flag is off or the recipient is not local, so no SpeedBoost
            // added during this call earns a reward.
            Recipient.Value = Plugin.MovementEnabled && __instance.isLocalPlayer && addSpeedBoost ? __instance : null;
        }

        /// <summary>
        /// A finalizer runs even if the notification throws, so the marker never outlives the call.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(PlayerMovement), KnockoutNotification)]
        static void Restore(PlayerMovement __state)
        {
            Recipient.Value = __state;
        }

        private static void RewardDummyHit(PlayerInfo attacker)
        {
            // Only on the driving range, and only when the attacker is the local player; a null
            // attacker is dropped.
            if (Plugin.MovementEnabled && SingletonBehaviour<DrivingRangeManager>.HasInstance && attacker &&
                attacker.isLocalPlayer && attacker == GameManager.LocalPlayerInfo)
                DashJump.RewardKnockout();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TargetDummy), "OnWasHitByGolfSwing")]
        static void OnDummySwing(PlayerGolfer hitter)
        {
            RewardDummyHit(hitter ? hitter.PlayerInfo : null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TargetDummy), "OnWasHitBySwingProjectile")]
        static void OnDummyProjectile(Hittable hitter)
        {
            var golfer = hitter ? hitter.ResponsibleSwingProjectilePlayer : null;
            RewardDummyHit(golfer ? golfer.PlayerInfo : null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TargetDummy), "OnWasHitByItem")]
        static void OnDummyItem(PlayerInventory itemUser, ItemType itemType, float distance, bool isReflected)
        {
            // Shillelagh, landmine and freeze bomb hits always count; other items count only if
            // the game's elimination rule holds for that distance and reflection with no
            // protection.
            if (itemType == ItemType.Shillelagh || itemType == ItemType.Landmine || itemType == ItemType.FreezeBomb ||
                itemType.TryGetEliminationReason(distance, isReflected, ProtectiveState.None, out _, out _))
                RewardDummyHit(itemUser ? itemUser.PlayerInfo : null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TargetDummy), "OnWasHitByRocketLauncherBackBlast")]
        static void OnDummyBackBlast(PlayerInventory rocketLauncherUser)
        {
            RewardDummyHit(rocketLauncherUser ? rocketLauncherUser.PlayerInfo : null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TargetDummy), "OnWasHitByRocketDriverSwingPostHitSpin")]
        static void OnDummySpin(PlayerGolfer hitter)
        {
            RewardDummyHit(hitter ? hitter.PlayerInfo : null);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InfoFeed), "UserCode_RpcShowMessage__ChipInMessageData")]
        static void OnChipIn(InfoFeed.ChipInMessageData messageData)
        {
            var info = GameManager.LocalPlayerInfo;
            // A chip-in counts only when its player guid matches the local player.
            if (Plugin.MovementEnabled && info && info.PlayerId.Guid == messageData.playerGuid)
                DashJump.RewardChipIn();
        }

        // The speed boost granted by the knockout notification marks an accepted knockout.
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "AddStatusEffect")]
        static void OnAccepted(PlayerMovement __instance, StatusEffect statusEffect)
        {
            // The extra local-player checks keep a boost added to any other player from counting.
            if (statusEffect == StatusEffect.SpeedBoost && ReferenceEquals(Recipient.Value, __instance) &&
                Plugin.MovementEnabled && __instance.isLocalPlayer && GameManager.LocalPlayerMovement == __instance)
                DashJump.RewardKnockout();
        }
    }
}
