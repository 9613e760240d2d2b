/*
 * While this client hosts a public lobby, tracks ready peers whose lobby member data fails
 * SessionRules.Matches. Each such peer gets a JoinGrace timer, a chat notice when the timer asks
 * for one, and a disconnect when it expires. Tick is called every frame but does its work at most
 * every 0.25 s. All timers reset when the lobby id or the server's local connection changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SourceGolf
{
    sealed class PublicLobbyAdmission
    {
        readonly Dictionary<Mirror.NetworkConnectionToClient, JoinGrace> waiting = new Dictionary<Mirror.NetworkConnectionToClient, JoinGrace>();
        readonly List<Mirror.NetworkConnectionToClient> peers = new List<Mirror.NetworkConnectionToClient>(), stale = new List<Mirror.NetworkConnectionToClient>();
        string lobbyId;
        Mirror.NetworkConnection hostConnection;
        double nextCheck, nextNotice;

        internal void Tick(BEosLobby lobby)
        {
            // A different lobby or server session invalidates every grace timer.
            if (lobbyId != lobby?.Id || !ReferenceEquals(hostConnection, Mirror.NetworkServer.localConnection))
            {
                waiting.Clear(); lobbyId = lobby?.Id; hostConnection = Mirror.NetworkServer.localConnection; nextCheck = nextNotice = 0;
            }
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (lobby == null || now < nextCheck) return;
            nextCheck = now + 0.25;
            peers.Clear(); peers.AddRange(Mirror.NetworkServer.connections.Values);
            // Timers are dropped for connections that are gone, or whose id now belongs to a
            // different connection object.
            stale.Clear(); foreach (var connection in waiting.Keys)
            {
                if (!Mirror.NetworkServer.connections.TryGetValue(connection.connectionId, out var current) || !ReferenceEquals(current, connection)) stale.Add(connection);
            }
            foreach (var connection in stale) waiting.Remove(connection);
            foreach (var connection in peers)
            {
                if (ReferenceEquals(connection, Mirror.NetworkServer.localConnection)) continue;
                // Peers that aren't ready, have no lobby member, or match are removed from
                // waiting, so a peer that starts matching loses its timer.
                if (!connection.isReady || !SessionRules.TryGetPeerMember(lobby, connection, out var member) || SessionRules.Matches(member)) { waiting.Remove(connection); continue; }
                if (!waiting.TryGetValue(connection, out var grace)) waiting.Add(connection, grace = new JoinGrace(now));
                if (grace.Expired(now)) { waiting.Remove(connection); connection.Disconnect(); continue; }
                // Notices go out at most once every 2 s across all peers, and only when the peer
                // observes the chat manager and local chat is neither muted nor sanctioned.
                if (grace.NeedsWarning(now) && now >= nextNotice && CanHearLobbyChat(connection) && !GameSettings.All.General.MuteTextChat && !GameManager.LocalPlayerId.HasCommunicationSanction)
                {
                    var name = GameManager.RemotePlayerPerConnectionId[connection.connectionId].PlayerId.PlayerName;
                    var notice = BuildNotice(name, SingletonNetworkBehaviour<TextChatManager>.Instance.maxMessageLength);
                    // A null notice skips only the warning; the peer is still disconnected once
                    // its grace expires.
                    if (notice == null) continue;
                    TextChatManager.SendChatMessage(notice);
                    grace.MarkWarned(now); nextNotice = now + 2;
                }
            }
        }

        /// <summary>
        /// Returns null when the name is blank or fewer than 2 characters are left for it. An
        /// overlong name is cut at the start of the last text element beginning before room,
        /// keeping surrogate pairs and combining marks whole, and an ellipsis is added. For
        /// example, with room 10 and a 15-letter name, 9 letters plus the ellipsis give 10.
        /// </summary>
        internal static string BuildNotice(string name, int maxLength)
        {
            var suffix = $", this lobby requires SourceGolf {Plugin.Version}. You'll be disconnected in 20 seconds. Install it from Thunderstore or r2modman to rejoin! :)";
            var room = maxLength - suffix.Length;
            if (room < 2 || string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim().Replace('\r', ' ').Replace('\n', ' ');
            if (name.Length > room)
            {
                var iterator = StringInfo.GetTextElementEnumerator(name);
                int end = 0;
                while (iterator.MoveNext() && iterator.ElementIndex < room) end = iterator.ElementIndex;
                name = name.Substring(0, end) + "…";
            }
            return name + suffix;
        }

        static bool CanHearLobbyChat(Mirror.NetworkConnectionToClient peer) =>
            SingletonNetworkBehaviour<TextChatManager>.HasInstance &&
            SingletonNetworkBehaviour<TextChatManager>.Instance.netIdentity.observers.ContainsKey(peer.connectionId);
    }
}
