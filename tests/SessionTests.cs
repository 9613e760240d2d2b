/*
 * Tests how lobby state gates and tunes movement. The helpers build the attributes the plugin
 * reads: the version under SessionRules.MemberKey and the owner's encoded MovementTuning under the
 * rules key. Each test puts a player into a lobby, then changes attributes, member counts,
 * presence or processing status, and checks MovementEnabled and the active tuning. The last two
 * tests cover the tuning's pipe-separated text encoding directly.
 */
using System.IO;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class SessionTests : GameTest
    {
        /// <summary>
        /// The lobby attribute key that holds the owner's encoded tuning.
        /// </summary>
        const string RulesKey = "SOURCE_GOLF_RULES";
        static BEosAttribute Version(string value = SessionRules.MemberVersion) => new BEosAttribute(SessionRules.MemberKey, value, LobbyAttributeVisibility.Public);
        static BEosAttribute Rules(string value) => new BEosAttribute(RulesKey, value, LobbyAttributeVisibility.Public);
        static string Encoded(float rechargeSeconds) => new MovementTuning { RechargeSeconds = rechargeSeconds }.Encode();

        [Fact]
        public void ClientRunsWithTheMatchingOwnersTuning()
        {
            var lobby = JoinOwnersLobby(Version(), Rules(Encoded(2f)));
            var local = Plugin.Tuning;
            Frames(3);
            Assert.Equal(SessionRules.MemberVersion, lobby.Members[BEosLobbyManager.LocalUserId].Attributes[SessionRules.MemberKey].StringValue);
            Assert.True(Plugin.MovementEnabled);
            // The active tuning becomes a new object decoded from the owner's rules, not the
            // locally configured one.
            Assert.NotSame(local, Plugin.Tuning);
            Assert.Equal(2f, Plugin.Tuning.RechargeSeconds);

            var pad = PlayerInput.Controls.Gameplay;
            pad.Jump.Press(); pad.Jump.Release();
            GameScene.Steps(5);
            pad.Jump.Press(); pad.Jump.Release();
            Assert.Equal(1.0, DashJump.RegularStamina, 2);
            // The owner's new rules keep the stamina where it is and refill it at the new pace.
            lobby.SetMemberAttribute(lobby.OwnerId, Rules(Encoded(8f)));
            GameScene.Frame();
            Assert.Equal(8f, Plugin.Tuning.RechargeSeconds);
            double before = DashJump.RegularStamina;
            Assert.InRange(before, 1.0, 1.02);
            Frames(120);
            Assert.Equal(before + 0.25, DashJump.RegularStamina, 2);
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void OfflineMovementNeedsTheRangeAndTheSoloSetting(bool soloRange, bool onRange, bool enabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The bool is lowercased to match how the config file writes true and false.
            File.WriteAllText(ConfigPath, "[Practice]\nSoloRangeAirStrafe = " + soloRange.ToString().ToLowerInvariant() + "\n");
            if (onRange) Range();
            else
            {
                // This builds the managers, a floor and a hosted player, but no driving range, and
                // loads the plugin before hosting starts.
                GameScene.AddManagers(drivingRange: false);
                GameScene.AddFloor();
                var me = GameScene.CreatePlayer(Vector3.zero, "Me");
                Load();
                GameScene.StartHost(me);
                GameScene.Frame();
            }
            Assert.Equal(enabled, Plugin.MovementEnabled);
        }

        [Fact]
        public void OwnerRepublishesLostRulesAtMostEveryFiveSeconds()
        {
            Range();
            var lobby = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 0);
            Frames(2);
            // Creating the lobby makes the owner write its version first and its rules second, and
            // the rules hold its own encoded tuning.
            Assert.Equal(new[] { SessionRules.MemberKey, RulesKey }, lobby.OwnAttributeWrites.ConvertAll(a => a.Key));
            Assert.Equal(Plugin.Tuning.Encode(), lobby.Members[lobby.OwnerId].Attributes[RulesKey].StringValue);
            Assert.True(Plugin.MovementEnabled);

            // Once the rules are removed, movement goes off and one rewrite follows within 240
            // frames. The next write comes only after 60 more frames, so the rewrites are spaced
            // out rather than made every frame.
            lobby.Members[lobby.OwnerId].Attributes.Remove(RulesKey);
            Frames(240);
            Assert.False(Plugin.MovementEnabled);
            Assert.Equal(2, lobby.OwnAttributeWrites.Count);
            Frames(60);
            Assert.Equal(3, lobby.OwnAttributeWrites.Count);
            Assert.True(Plugin.MovementEnabled);
        }

        [Fact]
        public void PrivateLobbyWaitsForEveryMemberToBePresentMatchingAndPlaying()
        {
            Range();
            // The lobby is friends-only. The friend's version matches, but no player object is
            // linked to their id yet, so movement stays off.
            BNetworkManager.LobbyMode = LobbyMode.FriendsOnly;
            var lobby = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 1);
            var friend = ProductUserId.FromString("friend");
            lobby.AddMember(friend, Version());
            Frames(3);
            Assert.False(Plugin.MovementEnabled);

            var player = GameScene.AddRemotePlayer(new Vector3(2f, 0f, 0f), "Friend", out _);
            // Linking the remote player object to the friend's id makes every member present.
            player.PlayerId.EosProductUserId = friend;
            GameScene.Frame();
            Assert.True(Plugin.MovementEnabled);

            // Movement goes off again if the member count is higher than the known members, or if
            // the friend publishes a different version string.
            lobby.MemberCount = 3;
            GameScene.Frame();
            Assert.False(Plugin.MovementEnabled);
            lobby.MemberCount = 2;
            lobby.SetMemberAttribute(friend, Version("1.3.2/dive-1"));
            GameScene.Frame();
            Assert.False(Plugin.MovementEnabled);
        }

        [Theory]
        [InlineData("other version")]
        [InlineData("no rules")]
        [InlineData("bad rules")]
        [InlineData("processing")]
        public void OwnerMismatchOrUnreadableRulesKeepMovementOff(string fault)
        {
            var lobby = JoinOwnersLobby(
                Version(fault == "other version" ? "1.3.1/dive-1" : SessionRules.MemberVersion),
                Rules(Encoded(fault == "bad rules" ? 0f : 2f)));
            var owner = lobby.Members[lobby.OwnerId];
            if (fault == "no rules") owner.Attributes.Remove(RulesKey);
            if (fault == "processing") lobby.ProcessStatus = BEosLobby.OngoingProcessStatus.Updating;
            Frames(10);
            Assert.False(Plugin.MovementEnabled);

            // All faults are cleared at once, and movement comes back within two frames without a
            // reload.
            lobby.ProcessStatus = BEosLobby.OngoingProcessStatus.Idle;
            lobby.SetMemberAttribute(lobby.OwnerId, Version());
            lobby.SetMemberAttribute(lobby.OwnerId, Rules(Encoded(2f)));
            Frames(2);
            Assert.True(Plugin.MovementEnabled);
        }

        [Fact]
        public void TuningRoundTripsThroughItsLobbyText()
        {
            // 0.1f + 0.2f is not exactly 0.3f, so an equal value after decoding shows the float
            // survives the text round trip exactly.
            var tuning = new MovementTuning { Acceleration = 12.5f, AllowForwardOnlyAssist = false, RechargeSeconds = 0.1f + 0.2f, OpenMs = 40, CloseMs = 180, SlideTurn = 360f, LateSpeed = 7.25f };
            Assert.True(MovementTuning.TryDecode(tuning.Encode(), out var decoded));
            Assert.Equal(tuning.Encode(), decoded.Encode());
            Assert.Equal(0.1f + 0.2f, decoded.RechargeSeconds);
            Assert.False(decoded.AllowForwardOnlyAssist);
        }

        [Theory]
        [InlineData(3, "0")]
        [InlineData(7, "10")]
        [InlineData(2, "maybe")]
        public void TuningTextWithABadFieldIsRejected(int field, string value)
        {
            // Replacing any single pipe-separated field rejects the whole text and leaves the out
            // value null.
            var fields = new MovementTuning { OpenMs = 40, CloseMs = 180 }.Encode().Split('|');
            fields[field] = value;
            Assert.False(MovementTuning.TryDecode(string.Join("|", fields), out var tuning));
            Assert.Null(tuning);
        }
    }
}
