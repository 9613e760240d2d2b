// Stand-in for the game's world objects: golf carts, target dummies, the info feed, text chat and the pooled VFX.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GolfCartInfo : MonoBehaviour
{
    static readonly Vector3[] seatOffsets = { new Vector3(-0.4f, 0.6f, 0f), new Vector3(0.4f, 0.6f, 0f), new Vector3(-0.4f, 0.6f, -1f), new Vector3(0.4f, 0.6f, -1f) };
    readonly PlayerInfo[] seats = new PlayerInfo[4];
    PlayerInfo reservedFor;
    public Vector3 Velocity;
    public float Friction = 2f;
    // Reservation data sent to the server: position, rotation, velocity.
    public readonly List<(Vector3 position, Quaternion rotation, Vector3 velocity)> SentReservations = new List<(Vector3, Quaternion, Vector3)>();

    public static GolfCartInfo Spawn(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Golf Cart");
        go.transform.SetPositionAndRotation(position, rotation);
        return go.AddComponent<GolfCartInfo>();
    }

    public (Vector3 position, Quaternion rotation) GetSeatPose(int seat) => (transform.TransformPoint(seatOffsets[seat]), transform.rotation);
    public void ReserveDriverSeat(PlayerInfo player) => reservedFor = player;

    // The reservation reaches the local player on its next frame, who then takes the driver's seat.
    void Update()
    {
        if (!reservedFor || !reservedFor.isLocalPlayer) return;
        var player = reservedFor;
        reservedFor = null;
        if (player.Inventory) player.Inventory.InformGolfCartReserved(this);
        LocalPlayerSetSeat(0, true);
    }

    void FixedUpdate()
    {
        transform.position += Velocity * Time.fixedDeltaTime;
        Velocity = Vector3.MoveTowards(Velocity, Vector3.zero, Friction * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalPlayerSetSeat(int seat, bool fromReservation)
    {
        var player = GameManager.LocalPlayerInfo;
        if (!player || seat < 0 || seat >= seats.Length || seats[seat] || player.ActiveGolfCartSeat.IsValid()) return;
        if (fromReservation && seat == 0)
        {
            Vector3 position = transform.position, velocity = Velocity;
            var rotation = transform.rotation;
            ApplyDrivingSeatReservationReceivedData(position, rotation, velocity);
            CmdInformDrivingSeatReservationReceived(position, rotation, velocity);
            if (player.Inventory) player.Inventory.InformGolfCartReserved(null);
        }
        seats[seat] = player;
        player.ActiveGolfCartSeat = new GolfCartSeat(this, seat);
        player.Movement.InformEnteredGolfCart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDrivingSeatReservationReceivedData(Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        transform.SetPositionAndRotation(position, rotation);
        Velocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdInformDrivingSeatReservationReceived(Vector3 position, Quaternion rotation, Vector3 velocity) =>
        SentReservations.Add((position, rotation, velocity));

    public void LocalPlayerExit(GolfCartExitType exitType = GolfCartExitType.UserInteracted)
    {
        var player = GameManager.LocalPlayerInfo;
        int seat = System.Array.IndexOf(seats, player);
        if (!player || seat < 0) return;
        seats[seat] = null;
        player.Movement.InformLocalPlayerExitedGolfCart(exitType);
    }
}

// A driving-range target that counts the hits it takes.
public class TargetDummy : MonoBehaviour
{
    public int Hits { get; private set; }
    public PlayerInfo LastHitter { get; private set; }
    void Hit(PlayerInfo hitter) { Hits++; LastHitter = hitter; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWasHitByGolfSwing(PlayerGolfer hitter) => Hit(hitter ? hitter.PlayerInfo : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWasHitBySwingProjectile(Hittable hitter) =>
        Hit(hitter && hitter.ResponsibleSwingProjectilePlayer ? hitter.ResponsibleSwingProjectilePlayer.PlayerInfo : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWasHitByItem(PlayerInventory itemUser, ItemType itemType, float distance, bool isReflected) => Hit(itemUser ? itemUser.PlayerInfo : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWasHitByRocketLauncherBackBlast(PlayerInventory rocketLauncherUser) => Hit(rocketLauncherUser ? rocketLauncherUser.PlayerInfo : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWasHitByRocketDriverSwingPostHitSpin(PlayerGolfer hitter) => Hit(hitter ? hitter.PlayerInfo : null);
}

// The feed of match events shown on screen.
public class InfoFeed : SingletonBehaviour<InfoFeed>
{
    public struct ChipInMessageData
    {
        public ulong playerGuid;
        public string playerName;
        public float distance;
    }

    public readonly List<string> Shown = new List<string>();

    public void RpcShowMessage(ChipInMessageData messageData) => UserCode_RpcShowMessage__ChipInMessageData(messageData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_RpcShowMessage__ChipInMessageData(ChipInMessageData messageData) =>
        Shown.Add($"{messageData.playerName} chipped in from {messageData.distance:0} m!");
}

public class TextChatManager : SingletonNetworkBehaviour<TextChatManager>
{
    public int maxMessageLength = 150;
    // Every chat line sent, in order.
    public static readonly List<string> SentMessages = new List<string>();

    public static void SendChatMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        int max = HasInstance ? Instance.maxMessageLength : 150;
        SentMessages.Add(message.Length > max ? message.Substring(0, max) : message);
    }
}

// A pooled particle effect; ReturnToPool hands it back.
public class PoolableParticleSystem : MonoBehaviour
{
    public VfxType Type;
    public bool InUse { get; internal set; }
    public void ReturnToPool() { InUse = false; gameObject.SetActive(false); }
}

public static class VfxPersistentData
{
    static readonly Dictionary<VfxType, List<PoolableParticleSystem>> pools = new Dictionary<VfxType, List<PoolableParticleSystem>>();
    public static int Borrowed { get; private set; }

    public static bool TryGetPooledVfx(VfxType type, out PoolableParticleSystem pooled)
    {
        pooled = null;
        if (type == VfxType.None) return false;
        if (!pools.TryGetValue(type, out var pool)) pools[type] = pool = new List<PoolableParticleSystem>();
        pool.RemoveAll(p => !p);
        pooled = pool.Find(p => !p.InUse) ?? Create(type, pool);
        pooled.InUse = true;
        pooled.gameObject.SetActive(true);
        Borrowed++;
        return true;
    }

    static PoolableParticleSystem Create(VfxType type, List<PoolableParticleSystem> pool)
    {
        var root = new GameObject(type.ToString());
        var ring = new GameObject("Basic Ring Flipbook 2");
        ring.transform.SetParent(root.transform, false);
        ring.AddComponent<ParticleSystem>();
        var pooled = root.AddComponent<PoolableParticleSystem>();
        pooled.Type = type;
        pool.Add(pooled);
        return pooled;
    }

    public static void Clear() { pools.Clear(); Borrowed = 0; }
}
