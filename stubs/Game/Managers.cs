// Stand-in for the game's managers: singletons, GameManager, network and match managers, physics contact handling.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Mirror;
using Unity.Collections;
using UnityEngine;

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    static T instance;
    public static T Instance => instance;
    public static bool HasInstance => instance;
    protected virtual void Awake() { if (!instance) instance = (T)this; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public abstract class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    static T instance;
    public static T Instance => instance;
    public static bool HasInstance => instance;
    protected virtual void Awake() { if (!instance) instance = (T)this; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public class GameManager : SingletonBehaviour<GameManager>
{
    static PlayerMovementSettings movementSettings;
    static ItemSettings itemSettings;
    static LayerSettings layerSettings;
    static AudioSettings audioSettings;
    static AllItemsData allItems;

    public static PlayerMovementSettings PlayerMovementSettings { get => movementSettings ? movementSettings : movementSettings = ScriptableObject.CreateInstance<PlayerMovementSettings>(); set => movementSettings = value; }
    public static ItemSettings ItemSettings { get => itemSettings ? itemSettings : itemSettings = ScriptableObject.CreateInstance<ItemSettings>(); set => itemSettings = value; }
    public static LayerSettings LayerSettings { get => layerSettings ? layerSettings : layerSettings = ScriptableObject.CreateInstance<LayerSettings>(); set => layerSettings = value; }
    public static AudioSettings AudioSettings { get => audioSettings ? audioSettings : audioSettings = ScriptableObject.CreateInstance<AudioSettings>(); set => audioSettings = value; }
    public static AllItemsData AllItems { get => allItems ? allItems : allItems = ScriptableObject.CreateInstance<AllItemsData>(); set => allItems = value; }
    public static Camera Camera { get; set; }

    public static PlayerInfo LocalPlayerInfo { get; private set; }
    public static PlayerMovement LocalPlayerMovement => LocalPlayerInfo ? LocalPlayerInfo.Movement : null;
    public static PlayerInventory LocalPlayerInventory => LocalPlayerInfo ? LocalPlayerInfo.Inventory : null;
    public static PlayerId LocalPlayerId => LocalPlayerInfo ? LocalPlayerInfo.PlayerId : null;
    public static List<PlayerInfo> RemotePlayers { get; } = new List<PlayerInfo>();
    public static Dictionary<int, PlayerInfo> RemotePlayerPerConnectionId { get; } = new Dictionary<int, PlayerInfo>();

    public static void SetLocalPlayer(PlayerInfo player) => LocalPlayerInfo = player;

    public static void AddRemotePlayer(PlayerInfo player, int connectionId)
    {
        if (!RemotePlayers.Contains(player)) RemotePlayers.Add(player);
        RemotePlayerPerConnectionId[connectionId] = player;
    }

    public static void Forget(PlayerInfo player)
    {
        if (ReferenceEquals(LocalPlayerInfo, player)) LocalPlayerInfo = null;
        RemotePlayers.RemoveAll(p => ReferenceEquals(p, player));
        foreach (var pair in new List<KeyValuePair<int, PlayerInfo>>(RemotePlayerPerConnectionId))
            if (ReferenceEquals(pair.Value, player)) RemotePlayerPerConnectionId.Remove(pair.Key);
    }

    public static bool TryFindPlayerByEosProductUserId(ProductUserId id, ref PlayerInfo player)
    {
        if (id == null) return false;
        if (LocalPlayerInfo && LocalPlayerInfo.PlayerId && LocalPlayerInfo.PlayerId.EosProductUserId == id) { player = LocalPlayerInfo; return true; }
        foreach (var remote in RemotePlayers)
            if (remote && remote.PlayerId && remote.PlayerId.EosProductUserId == id) { player = remote; return true; }
        return false;
    }

    public static void Reset()
    {
        LocalPlayerInfo = null; RemotePlayers.Clear(); RemotePlayerPerConnectionId.Clear(); Camera = null;
        movementSettings = null; itemSettings = null; layerSettings = null; audioSettings = null; allItems = null;
    }
}

public class BNetworkManager : MonoBehaviour
{
    public static bool IsChangingSceneOrShuttingDown { get; set; }
    public static bool CurrentlyPlayingOffline { get; set; }
    public static LobbyMode LobbyMode { get; set; }
}

public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager> { }

public class CourseManager : SingletonNetworkBehaviour<CourseManager>
{
    public struct PlayerState
    {
        public ulong playerGuid;
        public PlayerMatchResolution matchResolution;
    }

    public static MatchState MatchState { get; set; }
    public static List<PlayerState> PlayerStates { get; } = new List<PlayerState>();
    public int NetworkcurrentHoleCourseIndex { get; set; }
    public int HoleStarts { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => HoleStarts++;

    // Places a golf cart in front of the local player and reserves its driver seat for that player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CmdSpawnGolfCartForLocalPlayer()
    {
        var player = GameManager.LocalPlayerInfo;
        if (!player) return;
        var t = player.transform;
        var cart = GolfCartInfo.Spawn(t.position + t.rotation * new Vector3(0f, 0f, 2.5f), t.rotation);
        cart.ReserveDriverSeat(player);
    }
}

// Sets per-contact friction from the terrain layer under each contact.
public class PhysicsManager : SingletonBehaviour<PhysicsManager>
{
    public static Dictionary<int, TerrainAddition> TerrainAdditionPerColliderId { get; } = new Dictionary<int, TerrainAddition>();

    void OnEnable()
    {
        Physics.ContactModifyEvent += OnContactModify;
        Physics.ContactModifyEventCCD += OnCcdContactModify;
    }

    void OnDisable()
    {
        Physics.ContactModifyEvent -= OnContactModify;
        Physics.ContactModifyEventCCD -= OnCcdContactModify;
    }

    static void OnContactModify(PhysicsScene scene, NativeArray<ModifiableContactPair> pairs) => ModifyRegularContacts(pairs);
    static void OnCcdContactModify(PhysicsScene scene, NativeArray<ModifiableContactPair> pairs) => ModifyCcdContacts(pairs);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ModifyRegularContacts(NativeArray<ModifiableContactPair> contactPairs) => ModifyContactsInternal(contactPairs);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ModifyCcdContacts(NativeArray<ModifiableContactPair> contactPairs) => ModifyContactsInternal(contactPairs);

    static void ModifyContactsInternal(NativeArray<ModifiableContactPair> contactPairs)
    {
        for (int i = 0; i < contactPairs.Length; i++)
        {
            var pair = contactPairs[i];
            if (pair.contactCount == 0) continue;
            var normal = pair.GetNormal(0);
            if (TryGetLayerSettings(pair.otherColliderInstanceID, normal, out var settings)
                || TryGetLayerSettings(pair.colliderInstanceID, -normal, out settings))
                ApplyCollisionSettings(pair, settings);
        }

        static void ApplyCollisionSettings(ModifiableContactPair pair, TerrainLayerSettings settings)
        {
            for (int j = 0; j < pair.contactCount; j++)
            {
                pair.SetStaticFriction(j, settings.StaticFriction);
                pair.SetDynamicFriction(j, settings.DynamicFriction);
            }
        }
    }

    static bool TryGetLayerSettings(int colliderId, Vector3 normal, out TerrainLayerSettings settings)
    {
        settings = null;
        TerrainLayer layer;
        if (TerrainAdditionPerColliderId.TryGetValue(colliderId, out var addition) && addition) layer = addition.GetEffectiveTerrainLayer(normal);
        else if (!TerrainManager.TryGetLayer(colliderId, out layer)) return false;
        return TerrainManager.Settings.LayerSettings.TryGetValue(layer, out settings);
    }
}
