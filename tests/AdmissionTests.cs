/*
 * Tests how a hosting player treats lobby members by whether they carry the version attribute. A
 * member added with it stays connected. A visitor without it gets a two-line chat warning and is
 * then disconnected. HostPublicLobby writes the settings file before Range loads the plug-in, so
 * the warning, delay and disconnect values are read at load. Until then drives frames and times
 * each stage in real seconds. The last three tests call the notice builder, the JoinGrace timer
 * and the hole-finish check directly, with no scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class AdmissionTests : GameTest
    {
        /// <summary>
        /// A member added with this attribute counts as matching; one added with no attributes,
        /// like the visitor, is the one the timer acts on.
        /// </summary>
        static BEosAttribute Version() => new BEosAttribute(SessionRules.MemberKey, SessionRules.MemberVersion, LobbyAttributeVisibility.Public);
        static List<string> Chat => TextChatManager.SentMessages;

        /// <summary>The local player hosts a public lobby on the range with one matching member and one without the mod.</summary>
        (BEosLobby lobby, RemotePeer member, RemotePeer visitor) HostPublicLobby(bool warn, int disconnectSeconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The escaped backslash writes a literal \n into the file, which the tests expect to
            // split the text into two chat lines sent 1.25 seconds apart.
            File.WriteAllText(ConfigPath, "[Profile]\nInitializedVersion = 1.3.2\n[PublicLobby]\nSendMismatchWarning = " + (warn ? "true" : "false")
                + "\nMismatchWarningText = hi {playerName}!\\nget {version}: {timeLeft} left\nMismatchWarningDelaySeconds = 1.25\nDisconnectSeconds = " + disconnectSeconds + "\n");
            Range();
            var lobby = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 0);
            var a = GameScene.AddRemotePlayer(new Vector3(2f, 0f, 0f), "Member", out var member);
            lobby.AddMember(a.PlayerId.EosProductUserId, Version());
            var b = GameScene.AddRemotePlayer(new Vector3(-2f, 0f, 0f), "Visitor", out var visitor);
            lobby.AddMember(b.PlayerId.EosProductUserId);
            return (lobby, member, visitor);
        }

        /// <summary>Runs frames of a tenth of a second until done holds or the limit passes; returns the seconds since since.</summary>
        static double Until(Func<bool> done, double since, double limit = 30)
        {
            while (!done() && Time.realtimeSinceStartupAsDouble < since + limit) GameScene.Frame(0.1f);
            return Time.realtimeSinceStartupAsDouble - since;
        }

        [Fact]
        public void VisitorWithoutTheModIsWarnedThenDisconnected()
        {
            var (_, member, visitor) = HostPublicLobby(warn: true, disconnectSeconds: 8);
            double start = Time.realtimeSinceStartupAsDouble;
            // The first line is expected 5 seconds after the lobby forms; the 0.6-second margin
            // covers the overshoot of 0.1-second frames.
            Assert.InRange(Until(() => Chat.Count > 0, start), 5.0, 5.6);
            Assert.Equal(new[] { "hi Visitor!" }, Chat);
            double first = Time.realtimeSinceStartupAsDouble;
            Assert.InRange(Until(() => Chat.Count > 1, first), 1.25, 1.6);
            // About 6.25 of the 8 seconds have passed when the second line is sent, so the roughly
            // 1.75 seconds left read as "2 seconds".
            Assert.Equal("get 1.3.2: 2 seconds left", Chat[1]);
            Assert.InRange(Until(() => !visitor.IsConnected, start), 8.0, 8.6);
            Assert.True(member.IsConnected);
            // Disconnecting stops the warning, so no third line follows.
            Assert.Equal(2, Chat.Count);
        }

        [Fact]
        public void WithoutWarningsTheVisitorIsStillDisconnectedAndANewLobbyRestartsItsTimer()
        {
            var (lobby, member, visitor) = HostPublicLobby(warn: false, disconnectSeconds: 3);
            double start = Time.realtimeSinceStartupAsDouble;
            // Runs 2 of the 3 seconds before the move, so an unreset timer would disconnect about
            // a second later.
            Until(() => false, start, 2);
            // Moving to another lobby starts every timer again.
            var next = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 0);
            // Carries each member's attributes over, so only the visitor stays unmatched in the
            // new lobby.
            foreach (var id in lobby.Members.Keys) next.AddMember(id, lobby.Members[id].Attributes.Values.ToArray());
            // The timer restarted at the move after 2 seconds, so the disconnect comes at 2 + 3 =
            // 5 seconds from the start.
            Assert.InRange(Until(() => !visitor.IsConnected, start), 5.0, 5.6);
            Assert.True(member.IsConnected);
            Assert.Empty(Chat);
        }

        /// <summary>
        /// The cases cover a trimmed name, one second in the singular, a long name cut with an
        /// ellipsis so the 11-character result fits 12, and a blank name, which yields null when
        /// the template names the player.
        /// </summary>
        [Theory]
        [InlineData("hi {playerName}, {player}! get {version} within {timeLeft}", " Bob\n", 150, 1, "hi Bob, Bob! get 1.3.2 within 1 second")]
        [InlineData("{player} and {player}", "Alexander", 12, 30, "Al… and Al…")]
        [InlineData("{timeLeft} left", "", 150, 5, "5 seconds left")]
        [InlineData("hi {player}", "  ", 150, 5, null)]
        public void WarningTextFillsItsPlaceholders(string template, string name, int maxLength, int secondsLeft, string expected)
            => Assert.Equal(expected, PublicLobbyAdmission.BuildNotice(template, name, maxLength, secondsLeft));

        /// <summary>
        /// With a 60-second deadline, warnings start 5 seconds after joining. A second hold while
        /// one is active does not move its start. While held, the time left stays frozen at 60 - 20
        /// = 40. Releasing at 32 pushes the deadline back by 32 - 20 = 12, to 72.
        /// </summary>
        [Fact]
        public void HoleFinishHoldsTheTimerAndItsReleasePushesTheDeadlineBack()
        {
            var grace = new JoinGrace(0, 60, new[] { "one", "two" });
            Assert.False(grace.NeedsWarning(4.9));
            Assert.True(grace.NeedsWarning(5));
            grace.SetHoleFinishHold(20, true);
            grace.SetHoleFinishHold(25, true);
            Assert.False(grace.NeedsWarning(30));
            Assert.False(grace.Expired(100));
            Assert.Equal(40, grace.SecondsLeft(100));
            grace.SetHoleFinishHold(32, false);
            Assert.False(grace.Expired(71.9));
            Assert.True(grace.Expired(72));

            grace.MarkLineSent();
            grace.MarkLineSent();
            grace.SetHoleFinishHold(50, true);
            // Once both lines have been sent, a new hold no longer delays expiry.
            Assert.True(grace.Expired(72));
            var late = new JoinGrace(0, 10, new[] { "one" });
            // A hold that begins exactly at the deadline is too late to keep the player.
            late.SetHoleFinishHold(10, true);
            Assert.True(late.Expired(10));
        }

        /// <summary>
        /// Only RoundOver with a player resolved as Won holds; a countdown, or a finished hole with
        /// no resolution, does not.
        /// </summary>
        [Theory]
        [InlineData(MatchState.RoundOver, -1, PlayerMatchResolution.Won, true)]
        [InlineData(MatchState.RoundStartCountdown, 15, PlayerMatchResolution.Won, false)]
        [InlineData(MatchState.RoundOver, -1, PlayerMatchResolution.None, false)]
        public void OnlyAFinishedHoleWithAWinnerHolds(MatchState state, int seconds, PlayerMatchResolution resolution, bool hold)
            => Assert.Equal(hold, PublicLobbyAdmission.HoldForHoleFinish(state, seconds,
                new[] { new CourseManager.PlayerState { matchResolution = resolution } }));
    }
}
