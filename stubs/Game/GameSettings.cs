// Stand-in for the game's settings assets and rule tables: movement, items, layers, audio, terrain layers, match rules.
using System.Collections.Generic;
using UnityEngine;

public class PlayerMovementSettings : ScriptableObject
{
    public float DefaultMoveSpeed = 6f;
    public float WalkSpeedFactor = 0.5f;
    public float SpeedBoostSpeedFactor = 1.35f;
    public float GroundAcceleration = 60f;
    public float AirAcceleration = 12f;
    public float GroundDrag = 40f;
    public float AirDrag = 0.5f;
    public float TurnOnADimeSpeedFactor = 0.4f;
    public float RotationDegreesPerSecond = 720f;
    public float JumpUpwardsSpeed = 7.5f;
    public float BaseGravityFactor = 1.6f;
    public float UngroundableGroundPitchThreshold = 50f;
    public float GroundCheckDistance = 0.1f;
    public float GroundStickDistance = 0.25f;
    public float UngroundedGroundingLockout = 0.1f;
    public float DiveHorizontalSpeed = 11f;
    public float DiveUpwardsSpeed = 4f;
    public float DivingAirLinearDamping = 0.4f;
    public float DiveLandingDuration = 0.6f;
    public float DiveLandingDrag = 12f;
    public float KnockoutDuration = 3f;
    public float KnockoutRecoveryDuration = 0.5f;
    public float KnockoutImmunityDuration = 2f;
    public float RespawnDuration = 0.5f;
    public float SpeedBoostDuration = 4f;
}

public class ItemSettings : ScriptableObject
{
    public float JumboBurgerGiantFormSpeedBoostFactor = 1.2f;
    public float JumboBurgerGiantFormJumpUpwardsSpeed = 9f;
    public float JumboBurgerGiantFormScale = 2f;
    public float SmokeBombSpeedBoostFactor = 1.25f;
    public float FreezeBombChillMovementSpeedFactor = 0.5f;
    public float SpringBootsJumpUpwardsSpeed = 16f;
    public float RocketDiveHorizontalSpeed = 22f;
    public float RocketDiveUpwardsSpeed = 6f;
    public float ElephantGunRecoilSpeed = 14f;
    public float ItemUseDuration = 0.5f;
    public float FlashCameraRange = 15f;
    public float FlashCameraConeAngle = 60f;
    public AnimatorOverrideController SmokeBombInvisibilityAnimatorController;
}

public class LayerSettings : ScriptableObject
{
    public const int DefaultLayer = 0, TerrainLayerIndex = 8, PlayerLayer = 9, HittableLayer = 10;
    public LayerMask PlayerGroundableMask = ~((1 << PlayerLayer) | (1 << HittableLayer));
}

public class AudioSettings : ScriptableObject
{
    public FMODUnity.EventReference SpringBootFlipEvent = FMODUnity.EventReference.Find("event:/Items/SpringBootFlip");
}

public class ItemData : ScriptableObject
{
    public ItemType Type;
    public AnimatorOverrideController AnimatorOverrideController;
}

public class AllItemsData : ScriptableObject
{
    public readonly List<ItemData> Items = new List<ItemData>();
    public bool TryGetItemData(ItemType type, out ItemData data)
    {
        data = Items.Find(i => i && i.Type == type);
        return data;
    }
}

// The player's saved options.
public class GameSettings
{
    public static GameSettings All { get; } = new GameSettings();
    public readonly GeneralSettings General = new GeneralSettings();
    public class GeneralSettings { public bool MuteTextChat; public bool InvertMouseY; }
}

public static class MatchSetupRules
{
    public enum Rule { SpeedLevel, ItemFrequency, KnockoutsEnabled }
    static readonly Dictionary<Rule, float> values = new Dictionary<Rule, float>();
    public static float GetValue(Rule rule) => values.TryGetValue(rule, out var v) ? v : 1f;
    public static void SetValue(Rule rule, float value) => values[rule] = value;
    public static void Reset() => values.Clear();
}

// How one terrain layer treats players: contact friction and, for some layers, its own player drag.
public class TerrainLayerSettings
{
    public TerrainLayer Layer;
    public float StaticFriction = 0.6f, DynamicFriction = 0.6f;
    public bool DoesOverridePlayerDrag;
    public float PlayerDrag;
}

public class TerrainSettings
{
    public readonly Dictionary<TerrainLayer, TerrainLayerSettings> LayerSettings = new Dictionary<TerrainLayer, TerrainLayerSettings>();
    public TerrainSettings()
    {
        foreach (TerrainLayer layer in System.Enum.GetValues(typeof(TerrainLayer)))
            LayerSettings[layer] = new TerrainLayerSettings { Layer = layer };
        LayerSettings[TerrainLayer.Sand].DoesOverridePlayerDrag = true;
        LayerSettings[TerrainLayer.Sand].PlayerDrag = 80f;
        LayerSettings[TerrainLayer.Snow].StaticFriction = LayerSettings[TerrainLayer.Snow].DynamicFriction = 0.2f;
    }
}

// Knows the terrain layer under each ground collider.
public static class TerrainManager
{
    public static TerrainSettings Settings { get; set; } = new TerrainSettings();
    static readonly Dictionary<int, TerrainLayer> layers = new Dictionary<int, TerrainLayer>();
    public static void SetLayer(Collider collider, TerrainLayer layer) => layers[collider.GetInstanceID()] = layer;
    public static bool TryGetLayer(Collider collider, out TerrainLayer layer)
    {
        layer = TerrainLayer.Default;
        return collider && layers.TryGetValue(collider.GetInstanceID(), out layer);
    }
    public static bool TryGetLayer(int colliderId, out TerrainLayer layer) => layers.TryGetValue(colliderId, out layer);
    public static void Clear() => layers.Clear();
}

// A mesh merged into the terrain: its top faces use one layer and its steep sides another.
public class TerrainAddition : MonoBehaviour
{
    public TerrainLayer TopLayer = TerrainLayer.Grass, SideLayer = TerrainLayer.Rock;
    public float SideAngle = 50f;
    void OnEnable() { var c = GetComponent<Collider>(); if (c) PhysicsManager.TerrainAdditionPerColliderId[c.GetInstanceID()] = this; }
    void OnDisable() { var c = GetComponent<Collider>(); if (c) PhysicsManager.TerrainAdditionPerColliderId.Remove(c.GetInstanceID()); }
    public TerrainLayer GetEffectiveTerrainLayer(Vector3 normal) =>
        Vector3.Angle(Vector3.up, normal) > SideAngle ? SideLayer : TopLayer;
}

public static class MatchEndCountdown
{
    // Seconds shown by the countdown, or -1 when none is shown.
    public static int DisplayedTime { get; set; } = -1;
}

public static class RadialMenu
{
    public static bool IsVisible { get; set; }
}
