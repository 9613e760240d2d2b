/*
 * Runs a grace period in a public lobby the local player hosts. Each ready remote peer whose lobby
 * member lacks the matching mod version gets a JoinGrace timer, receives warning lines through
 * text chat, and is disconnected when the timer expires. Tick is called repeatedly, rescans at
 * most every quarter second, and clears all timers when the lobby or host connection changes. At
 * most one chat message goes out per pass, and a cooldown shared by all peers spaces the messages
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;

namespace SourceGolf;

internal sealed class PublicLobbyAdmission {
	private const string Welcome = "hi, {playerName}! we're playing with the sourcegolf mod. its a movement mod that adds air strafing, sliding, and double jumping";
	private const string InstallHint = "google 'sourcegolf thunderstore' to see the details";
	/// <summary>
	/// Both texts share the welcome and install lines; the previous one adds a countdown line that
	/// uses {timeLeft}.
	/// </summary>
	internal const string DefaultWarning =
		Welcome + "\n" + InstallHint;
	internal const string PreviousDefaultWarning =
		Welcome + "\n" + "you'll be autokicked in {timeLeft}, but you will be able to rejoin once you get the mod" + "\n" + InstallHint;

	/// <summary>
	/// Entries are dropped when the peer comes to match, is disconnected, or its connection
	/// disappears or is replaced.
	/// </summary>
	private readonly Dictionary<NetworkConnectionToClient, JoinGrace> waiting = new();
	private readonly List<NetworkConnectionToClient> peers = new(), stale = new();
	private string lobbyId;
	private NetworkConnection hostConnection;
	private double nextCheck, nextNotice;

	internal void Tick(BEosLobby lobby, ProfileSettings settings)
	{
		// A null lobby while still hosting the same public lobby from the same host connection
		// returns before the reset below, so the existing timers survive that pass.
		if (lobby == null && NetworkServer.activeHost
			&& BNetworkManager.LobbyMode == LobbyMode.Public && lobbyId != null)
			if (lobbyId == BEosLobbyManager.CurrentLobby?.Id
				&& hostConnection == NetworkServer.localConnection) return;
		// Any change of lobby or host connection starts over, with timers cleared and the next
		// check and notice due at once.
		if (lobbyId != lobby?.Id || hostConnection != NetworkServer.localConnection) {
			waiting.Clear();
			lobbyId = lobby?.Id;
			hostConnection = NetworkServer.localConnection;
			nextCheck = nextNotice = 0;
		}
		double now = Time.realtimeSinceStartupAsDouble;
		if (lobby == null || now < nextCheck) return;
		nextCheck = now + .25;
		peers.Clear();
		// Works on a copy, so the loop does not enumerate the server's dictionary while it
		// disconnects peers.
		peers.AddRange(NetworkServer.connections.Values);
		stale.Clear();
		// An entry is stale when its connection id is gone or now maps to a different connection
		// object.
		foreach (var peer in waiting.Keys)
			if (!NetworkServer.connections.TryGetValue(peer.connectionId, out var live)
				|| live != peer)
				stale.Add(peer);
		foreach (var peer in stale) waiting.Remove(peer);

		JoinGrace notified = null;
		string message = null;
		bool holdForHoleFinish = settings.SendMismatchWarning.Value && HoldForHoleFinish(
			CourseManager.MatchState, MatchEndCountdown.DisplayedTime,
			CourseManager.PlayerStates);
		foreach (var peer in peers) {
			if (peer == NetworkServer.localConnection || !peer.isReady
				|| !SessionRules.TryGetPeerMember(lobby, peer, out var member)) continue;
			if (SessionRules.Matches(member)) { waiting.Remove(peer); continue; }
			if (!waiting.TryGetValue(peer, out var grace))
				waiting.Add(peer, grace = new JoinGrace(
					now, settings.DisconnectSeconds.Value,
					SplitLines(settings.MismatchWarningText.Value)));
			grace.SetHoleFinishHold(now, holdForHoleFinish);
			// Expired peers are disconnected. Among the others ready for a warning, the one with
			// the lowest NextLine wins this pass, so peers further behind in their lines go first,
			// and ties keep the earlier peer.
			if (grace.Expired(now)) {
				waiting.Remove(peer);
				peer.Disconnect();
			} else if (settings.SendMismatchWarning.Value && CanWarn(grace, now)
				&& (notified == null || notified.NextLine > grace.NextLine)
				&& CanHearLobbyChat(peer)
				&& !GameSettings.All.General.MuteTextChat
				&& !GameManager.LocalPlayerId.HasCommunicationSanction) {
				var player = GameManager.RemotePlayerPerConnectionId[peer.connectionId];
				string candidate = BuildNotice(grace.WarningLine, player.PlayerId.PlayerName,
					SingletonNetworkBehaviour<TextChatManager>.Instance.maxMessageLength,
					grace.SecondsLeft(now));
				// A notice that cannot be built, such as one with a blank name in a {player}
				// template, skips this peer.
				if (candidate == null) continue;
				notified = grace;
				message = candidate;
			}
		}
		if (notified != null) {
			TextChatManager.SendChatMessage(message);
			RecordSend(notified, now, settings.MismatchWarningDelaySeconds.Value);
		}
		// Check again as soon as the chat cooldown ends if that is sooner than the next lobby pass.
		if (nextNotice >= now) nextCheck = Math.Min(nextCheck, nextNotice);
	}

	/// <summary>
	/// Returns true only in RoundOver, or in the start countdown showing 0 to 14 seconds, and only
	/// if some player has Won; a countdown showing 15 gives false.
	/// </summary>
	internal static bool HoldForHoleFinish(MatchState state, int seconds,
		IList<CourseManager.PlayerState> players)
	{
		if (state != MatchState.RoundOver && (state != MatchState.RoundStartCountdown
			|| seconds < 0 || seconds >= 15)) return false;
		if (players == null) return false;
		for (int i = 0; i < players.Count; i++)
			if (players[i].matchResolution == PlayerMatchResolution.Won) return true;
		return false;
	}

	internal bool CanWarn(JoinGrace grace, double now)
		=> now >= nextNotice && grace.NeedsWarning(now);

	internal void RecordSend(JoinGrace grace, double now, float delay)
	{
		grace.MarkLineSent();
		nextNotice = now + delay;
	}

	/// <summary>
	/// Literal backslash-n pairs become line breaks before splitting, so a single-line setting can
	/// still hold several warnings. Lines are trimmed and empty ones dropped, and null gives an
	/// empty array.
	/// </summary>
	internal static string[] SplitLines(string text)
		=> (text ?? "").Replace("\\n", "\n")
			.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();

	internal static string BuildNotice(string template, string name,
		int maxLength, int secondsLeft)
	{
		if (maxLength <= 0) return null;
		var unit = secondsLeft == 1 ? "second" : "seconds";
		// {playerName} is folded into {player}, so both spellings share one name budget.
		var fixedText = template.Replace("{playerName}", "{player}")
			.Replace("{version}", Plugin.Version)
			.Replace("{timeLeft}", $"{secondsLeft} {unit}");
		if (fixedText.Contains("{player}")) {
			if (string.IsNullOrWhiteSpace(name)) return null;
			name = name.Trim().Replace('\r', ' ').Replace('\n', ' ');
			// The space left after the fixed text is split evenly across placeholders: "hi
			// {player}!" with maxLength 20 has 4 fixed characters and one occurrence, so the name
			// gets 16. The budget is at least 1, and the final truncation still caps the whole
			// notice.
			int fixedLength = fixedText.Replace("{player}", "").Length;
			int occurrences = (fixedText.Length - fixedLength) / "{player}".Length;
			int limit = Math.Max(1, (maxLength - fixedLength) / occurrences);
			fixedText = fixedText.Replace("{player}", Truncate(name, limit));
		}
		return Truncate(fixedText, maxLength);
	}

	/// <summary>
	/// Cuts only at text-element boundaries so surrogate pairs and combining marks stay whole, and
	/// the ellipsis fits within the limit: "abcdef" with limit 3 gives "ab…".
	/// </summary>
	private static string Truncate(string text, int limit)
	{
		if (text.Length <= limit) return text;
		var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
		int end = 0;
		while (elements.MoveNext() && elements.ElementIndex < limit)
			end = elements.ElementIndex;
		return text.Substring(0, end) + "…";
	}

	/// <summary>
	/// Requires the peer to be an observer of the chat manager's network identity, which Mirror
	/// uses to decide who receives its messages.
	/// </summary>
	private static bool CanHearLobbyChat(NetworkConnectionToClient peer)
		=> SingletonNetworkBehaviour<TextChatManager>.HasInstance
			&& SingletonNetworkBehaviour<TextChatManager>.Instance
				.netIdentity.observers.ContainsKey(peer.connectionId);
}
