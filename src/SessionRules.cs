/*
 * Decides on each pass whether modded movement is active for the local player and which tuning
 * applies, using lobby member attributes to reach agreement. Each member publishes the version
 * string, and the owner also publishes its encoded tuning. Evaluate returns false until the local
 * member's published values are current, then requires a matching owner, decodes the owner's
 * rules, and in private lobbies waits until every member is present and matching. Outside any
 * lobby, only the offline driving range can enable movement, and it uses the local tuning.
 */
using System;
using UnityEngine;
using Mirror;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace SourceGolf;

/// <summary>Agrees on the mod version and the host's movement rules through lobby member attributes.</summary>
internal sealed class SessionRules {
	internal const string MemberKey = "SOURCE_GOLF_VERSION";
	internal const string MemberVersion = "1.3.2/dive-2";
	internal MovementTuning ActiveTuning { get; private set; }
	internal BEosLobby PublicHostLobby { get; private set; }

	internal SessionRules(MovementTuning profile)
	{
		ActiveTuning = local = profile;
		localPayload = profile.Encode();
	}

	internal bool Evaluate(bool rangeEnabled)
	{
		PublicHostLobby = null;
		if (!GameManager.LocalPlayerInfo || !NetworkClient.ready
			|| BNetworkManager.IsChangingSceneOrShuttingDown) return false;
		bool range = SingletonBehaviour<DrivingRangeManager>.HasInstance;
		var lobby = BEosLobbyManager.CurrentLobby;
		if (!lobby.IsValid()) {
			// Forgetting the advertised lobby lets the next lobby publish at once.
			advertisedLobby = null;
			ActiveTuning = local;
			return range && rangeEnabled && BNetworkManager.CurrentlyPlayingOffline
				&& NetworkServer.localConnection != null && NetworkServer.connections.Count == 1;
		}
		// While hosting, the lobby's visibility must equal the current lobby mode. Open means 0
		// and private means 1 or 2; any other value disables movement.
		if (lobby.ProcessStatus != BEosLobby.OngoingProcessStatus.Idle
			|| !lobby.Attributes.TryGetValue("LOBBY_VISIBILITY", out var visibility)
			|| (NetworkServer.active && visibility.LongValue
				!= (long)(uint)BNetworkManager.LobbyMode)) return false;
		bool open = visibility.LongValue == 0;
		if (!open && !IsPrivate(visibility.LongValue)) return false;
		var localId = GameManager.LocalPlayerId?.EosProductUserId;
		if (localId == null || !lobby.Members.TryGetValue(localId, out var self)) return false;
		bool isOwner = lobby.OwnerId != null && lobby.OwnerId == localId;
		// Only the owner republishes rules, when its attribute is missing or differs from the
		// local payload.
		bool republish = isOwner && (!self.Attributes.TryGetValue(RulesKey, out var currentRules)
			|| currentRules.StringValue != localPayload);
		if (!Matches(self) || republish) {
				// Publishing is throttled to once every five seconds per lobby, though a new lobby
				// publishes at once, and Evaluate stays false until the attributes read back as
				// current.
				if (advertisedLobby != lobby.Id || Time.unscaledTime >= nextPublish) {
					advertisedLobby = lobby.Id;
					nextPublish = Time.unscaledTime + 5f;
					if (!Matches(self)) lobby.SetOwnMemberAttribute(new BEosAttribute(
						MemberKey, MemberVersion, LobbyAttributeVisibility.Public));
					if (republish) lobby.SetOwnMemberAttribute(new BEosAttribute(
						RulesKey, localPayload, LobbyAttributeVisibility.Public));
				}
			return false;
		}
		// A server that is not the lobby owner never enables movement.
		if (lobby.OwnerId == null || !lobby.Members.TryGetValue(lobby.OwnerId, out var owner)
			|| !Matches(owner) || (NetworkServer.active && !isOwner)) return false;
		if (!open && !PrivatePartyReady(lobby)) return false;
		if (!owner.Attributes.TryGetValue(RulesKey, out var rules)) return false;
		// Decoding runs only when the owner's payload string changes, and movement stays off while
		// decoded is null.
		if (lastPayload != rules.StringValue) {
			lastPayload = rules.StringValue;
			MovementTuning.TryDecode(lastPayload, out decoded);
		}
		if (decoded == null) return false;
		// The owner always uses its own profile, while the others use the owner's decoded tuning.
		ActiveTuning = isOwner ? local : decoded;
		if (open && isOwner && NetworkServer.activeHost) PublicHostLobby = lobby;
		// Open lobbies, and private ones off the range, are always enabled; a lone private member
		// on the range needs rangeEnabled, so private, range, one member and rangeEnabled false
		// gives false.
		return (open || !range || lobby.MemberCount > 1) | rangeEnabled;
	}

	/// <summary>
	/// Every lobby member runs the same version and has a spawned player; a host also needs
	/// exactly one connection per member.
	/// </summary>
	private static bool PrivatePartyReady(BEosLobby lobby)
	{
		// Mirror admits client connections before their readiness message/player is registered.
		if (lobby.Members.Count != (long)lobby.MemberCount
			|| lobby.Members.Count != 1 + GameManager.RemotePlayers.Count) return false;
		// A host must also hold exactly one connection per member, counting its own local
		// connection.
		if (NetworkServer.active
			&& NetworkServer.connections.Count != lobby.Members.Count) return false;
		PlayerInfo player = null;
		foreach (var item in lobby.Members) {
			if (!Matches(item.Value)
				|| !GameManager.TryFindPlayerByEosProductUserId(item.Key,
					ref player) || !player) return false;
		}
		return true;
	}

	internal static bool TryGetPeerMember(BEosLobby lobby, NetworkConnectionToClient peer,
		out BEosLobbyMember member)
	{
		member = null;
		// The player must be registered for this connection id, still bound to this exact
		// connection, and have a PlayerId before its EOS id is looked up among the members.
		if (!GameManager.RemotePlayerPerConnectionId.TryGetValue(peer.connectionId, out var info)
			|| !info || info.connectionToClient != peer || !info.PlayerId) return false;
		var id = info.PlayerId.EosProductUserId;
		return id != null && lobby.Members.TryGetValue(id, out member);
	}

	private static bool IsPrivate(long mode) => mode == 1
		|| mode == 2;
	/// <summary>
	/// Uses exact ordinal equality, so any other string, even one differing only in its suffix,
	/// does not match.
	/// </summary>
	internal static bool Matches(BEosLobbyMember member)
		=> member.Attributes.TryGetValue(MemberKey, out var attribute)
			&& string.Equals(attribute.StringValue, MemberVersion, StringComparison.Ordinal);

	private const string RulesKey = "SOURCE_GOLF_RULES";
	private readonly MovementTuning local;
	private readonly string localPayload;
	private string lastPayload, advertisedLobby;
	private MovementTuning decoded;
	private float nextPublish;
}
