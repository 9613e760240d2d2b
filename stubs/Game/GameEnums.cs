// Stand-in for the game's enums and small value types (dive, knockout, freeze, respawn, items, terrain, match).
using System;

// A player that is not diving holds the plain dive type, so NotDiving, Normal and Regular are one value.
public enum DiveType { Normal = 0, Regular = Normal, NotDiving = Normal, Rocket, ElephantGun, Backflip }

// NotDiving, NotActive and Standing name the on-foot state; Diving and ActiveAndControllable the flight.
public enum DivingState { NotDiving = 0, NotActive = NotDiving, Standing = NotDiving, ActiveAndControllable = 1, Diving = ActiveAndControllable, Landing = 2 }

public enum FrozenState { None = 0, Frozen = 1, Enabled = Frozen, Melting = 2 }
public enum KnockoutState { None, KnockedOut, Recovering }
public enum KnockOutVfxColor { Invalid, White, Blue }
public enum RespawnState { None, Respawning, Respawned }
public enum JumpType { Regular, Flip, Spin, SpringBoots }
public enum GolfCartExitType { UserInteracted, Knockout, Destroyed }
public enum GroundTerrainType { None, Terrain, TerrainAddition }
public enum TerrainLayer { Default, Grass, Terrain, Terrain1, Rock, Rock1, Snow, Sand, Water }
public enum ProtectiveState { None, Shielded }
public enum EliminationReason { None, Item, Explosion }
public enum ItemUse { None, Aiming, Using }
public enum PlayerMatchResolution { None, Won, Lost, Forfeited }
public enum LobbyMode { Public = 0, FriendsOnly = 1, Private = 2 }
public enum CameraModuleType { None, Orbit, FirstPerson }
public enum VfxType { None, PowerDownBurst }
public enum MatchState { None, WaitingForPlayers, PreMatchCountdowns, RoundStartCountdown, Playing, RoundOver, MatchOver }

[Flags] public enum StatusEffect { None = 0, SpeedBoost = 1, CoffeeSpeedup = 2, Slowed = 4 }

public enum ItemType
{
    Unarmed, SpringBoots, Boomstick, ElephantGun, RocketLauncher, Crossbow, InstaLearning, SnowShovel, BingBong,
    Baguette, Shillelagh, BallScanner, GolfCart, Ramps, Landmine, FreezeBomb, FlashCamera, JumboBurger, SmokeBomb,
    Airhorn, Backflip_01
}

public static class GameEnumExtensions
{
    public static bool IsElephantGunDive(this DiveType type) => type == DiveType.ElephantGun;
    public static bool HasEffect(this StatusEffect effects, StatusEffect effect) => effect != StatusEffect.None && (effects & effect) == effect;

    // Items that eliminate at any range unless reflected or blocked by a protection.
    public static bool TryGetEliminationReason(this ItemType item, float distance, bool isReflected, ProtectiveState protection,
        out EliminationReason reason, out bool knocksOut)
    {
        reason = EliminationReason.None; knocksOut = false;
        if (protection != ProtectiveState.None || isReflected) return false;
        switch (item)
        {
            case ItemType.Boomstick: reason = EliminationReason.Item; knocksOut = distance <= 12f; break;
            case ItemType.ElephantGun: case ItemType.Crossbow: reason = EliminationReason.Item; knocksOut = true; break;
            case ItemType.RocketLauncher: case ItemType.Landmine: reason = EliminationReason.Explosion; knocksOut = true; break;
            default: return false;
        }
        return knocksOut;
    }
}

// Data the ground check found under the player.
public struct PlayerGroundData
{
    public UnityEngine.Vector3 point, normal;
    public UnityEngine.Collider collider;
    public UnityEngine.Rigidbody rigidbody;
    public bool hasRigidbody;
}

public struct KnockoutImmunityStatus
{
    public bool hasImmunity;
    public KnockOutVfxColor color;
    public double endTime;
}

// A seat in a golf cart; the default value is no seat.
public struct GolfCartSeat
{
    public GolfCartInfo cart;
    public int seat;
    public GolfCartSeat(GolfCartInfo cart, int seat) { this.cart = cart; this.seat = seat; }
    public bool IsValid() => cart && seat >= 0;
}

// One inventory slot.
public struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;
    public int useIndex;
    public InventorySlot(ItemType itemType, int remainingUses) { this.itemType = itemType; this.remainingUses = remainingUses; useIndex = 0; }
    // Changes whenever the slot's item or use count changes, so a stale use request can be refused.
    public ulong GetUsageValidationHash(int usesOffset) =>
        ((ulong)(uint)itemType << 40) ^ ((ulong)(uint)(remainingUses + (usesOffset < 0 ? 0 : usesOffset)) << 20) ^ (uint)useIndex;
}

// Default shape of one of the player's capsule colliders, relative to the player root.
public struct CapsuleColliderSettings
{
    public UnityEngine.Vector3 localCenter;
    public float height, radius;
    public int direction;
    public CapsuleColliderSettings(UnityEngine.Vector3 localCenter, float height, float radius, int direction = 1)
    { this.localCenter = localCenter; this.height = height; this.radius = radius; this.direction = direction; }
    public CapsuleColliderSettings Scale(float scale) => new CapsuleColliderSettings(localCenter * scale, height * scale, radius * scale, direction);
    public void ApplyTo(UnityEngine.CapsuleCollider collider)
    {
        collider.center = localCenter; collider.height = height; collider.radius = radius; collider.direction = direction;
    }
}
