// Stand-in for the game's EOS lobby wrapper (BEosLobby, BEosLobbyMember, BEosAttribute, BEosLobbyManager): an in-memory lobby service.
using System;
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

public enum BEosAttributeType { String, Int64, Boolean, Double }

public sealed class BEosAttribute
{
    public string Key { get; }
    public BEosAttributeType ValueType { get; }
    public string StringValue { get; }
    public long LongValue { get; }
    public bool BoolValue { get; }
    public double DoubleValue { get; }
    public LobbyAttributeVisibility Visibility { get; }

    public BEosAttribute(string key, string value, LobbyAttributeVisibility visibility) { Key = key; StringValue = value; ValueType = BEosAttributeType.String; Visibility = visibility; }
    public BEosAttribute(string key, long value, LobbyAttributeVisibility visibility) { Key = key; LongValue = value; ValueType = BEosAttributeType.Int64; Visibility = visibility; }
    public BEosAttribute(string key, bool value, LobbyAttributeVisibility visibility) { Key = key; BoolValue = value; ValueType = BEosAttributeType.Boolean; Visibility = visibility; }
    public BEosAttribute(string key, double value, LobbyAttributeVisibility visibility) { Key = key; DoubleValue = value; ValueType = BEosAttributeType.Double; Visibility = visibility; }

    public override string ToString() => Key + "=" + (ValueType == BEosAttributeType.String ? StringValue
        : ValueType == BEosAttributeType.Int64 ? LongValue.ToString() : ValueType == BEosAttributeType.Boolean ? BoolValue.ToString() : DoubleValue.ToString());
}

public sealed class BEosLobbyMember
{
    public ProductUserId UserId { get; }
    public Dictionary<string, BEosAttribute> Attributes { get; } = new Dictionary<string, BEosAttribute>();
    public BEosLobbyMember(ProductUserId userId) => UserId = userId;
}

/// <summary>
/// One lobby: attributes (LOBBY_VISIBILITY: 0 open, 1 or 2 private), members by user id with their attributes, an owner.
/// Writes are applied at once; MemberCount follows AddMember and may be set apart to model a lagging count.
/// </summary>
public sealed class BEosLobby
{
    public enum OngoingProcessStatus { Idle, Creating, Joining, Updating, Leaving }

    public const string VisibilityKey = "LOBBY_VISIBILITY";
    public string Id { get; }
    public ProductUserId OwnerId { get; set; }
    public OngoingProcessStatus ProcessStatus { get; set; } = OngoingProcessStatus.Idle;
    public Dictionary<string, BEosAttribute> Attributes { get; } = new Dictionary<string, BEosAttribute>();
    public Dictionary<ProductUserId, BEosLobbyMember> Members { get; } = new Dictionary<ProductUserId, BEosLobbyMember>();
    public uint MemberCount { get; set; }
    /// <summary>Every attribute written through SetOwnMemberAttribute, in order.</summary>
    public List<BEosAttribute> OwnAttributeWrites { get; } = new List<BEosAttribute>();

    public BEosLobby(string id, ProductUserId owner, long visibility)
    {
        Id = id;
        SetAttribute(new BEosAttribute(VisibilityKey, visibility, LobbyAttributeVisibility.Public));
        if (owner != null) { AddMember(owner); OwnerId = owner; }
    }

    public long Visibility => Attributes.TryGetValue(VisibilityKey, out var a) ? a.LongValue : -1;

    public BEosLobbyMember AddMember(ProductUserId userId, params BEosAttribute[] attributes)
    {
        if (!Members.TryGetValue(userId, out var member))
        {
            Members[userId] = member = new BEosLobbyMember(userId);
            MemberCount = (uint)Members.Count;
        }
        foreach (var a in attributes) member.Attributes[a.Key] = a;
        return member;
    }

    public void SetAttribute(BEosAttribute attribute) => Attributes[attribute.Key] = attribute;

    public void SetMemberAttribute(ProductUserId userId, BEosAttribute attribute)
    {
        if (!Members.TryGetValue(userId, out var member)) throw new InvalidOperationException("No lobby member " + userId);
        member.Attributes[attribute.Key] = attribute;
    }

    /// <summary>Writes the attribute to the local user's member (BEosLobbyManager.LocalUserId); ignored when that user is not a member.</summary>
    public void SetOwnMemberAttribute(BEosAttribute attribute)
    {
        OwnAttributeWrites.Add(attribute);
        var self = BEosLobbyManager.LocalUserId;
        if (self != null && Members.TryGetValue(self, out var member)) member.Attributes[attribute.Key] = attribute;
    }
}

public static class BEosLobbyExtensions
{
    /// <summary>False for a missing lobby too, so callers can test BEosLobbyManager.CurrentLobby directly.</summary>
    public static bool IsValid(this BEosLobby lobby) => lobby != null && !string.IsNullOrEmpty(lobby.Id);
}

/// <summary>
/// The lobby service. The host sets LocalUserId (the local player's product user id) and creates or joins lobbies;
/// CurrentLobby is the lobby the local user is in, or null.
/// </summary>
public static class BEosLobbyManager
{
    static int nextId;
    public static ProductUserId LocalUserId { get; set; }
    public static BEosLobby CurrentLobby { get; set; }
    public static Dictionary<string, BEosLobby> Lobbies { get; } = new Dictionary<string, BEosLobby>();

    /// <summary>Creates a lobby owned by owner with the given LOBBY_VISIBILITY (0 open, 1 or 2 private); the local owner enters it.</summary>
    public static BEosLobby CreateLobby(ProductUserId owner, long visibility, string id = null)
    {
        var lobby = new BEosLobby(id ?? "lobby-" + ++nextId, owner, visibility);
        Lobbies[lobby.Id] = lobby;
        if (owner != null && owner == LocalUserId) CurrentLobby = lobby;
        return lobby;
    }

    public static BEosLobbyMember JoinLobby(BEosLobby lobby, ProductUserId user)
    {
        var member = lobby.AddMember(user);
        if (user == LocalUserId) CurrentLobby = lobby;
        return member;
    }

    public static void Reset() { CurrentLobby = null; LocalUserId = null; Lobbies.Clear(); }
}
