/*
 * Checks how stance and movement-effect messages travel between clients. The first test hosts a
 * range with a remote peer whose lobby member carries the matching version. It sends messages as
 * that peer and then inspects both what the peer receives and what plays locally. The second test
 * drives PoseRelay directly with connection ids and captures every outgoing message through
 * callbacks. This pins down which stances are stored, which connections get snapshots, and which
 * effect sequences are passed on.
 */
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices.Lobby;
using Mirror;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class NetworkTests : GameTest
    {
        [Fact]
        public void StancesAndEffectsTravelThroughTheHost()
        {
            var me = Range();
            var lobby = BEosLobbyManager.CreateLobby(BEosLobbyManager.LocalUserId, 0);
            var other = GameScene.AddRemotePlayer(new Vector3(3f, 4f, 0f), "Other", out var peer);
            // The remote member gets the matching version attribute so the session allows
            // movement; two frames let that be evaluated.
            lobby.AddMember(other.PlayerId.EosProductUserId, new BEosAttribute(SessionRules.MemberKey, SessionRules.MemberVersion, LobbyAttributeVisibility.Public));
            Frames(2);
            Assert.True(Plugin.MovementEnabled);

            // The other client's stance reaches the host's view of that player, and the host's stance comes back as a snapshot.
            peer.Send(new GolferStanceMessage { Player = other.netId, Mode = Stance.Crouched, Snapshot = true, Rotation = Quaternion.identity });
            Assert.Equal(Stance.Crouched, CrouchSlide.Mode(other.Movement));
            Assert.Contains(peer.ReceivedOf<GolferStanceMessage>(), m => m.Player == me.netId && m.Mode == Stance.Standing);

            // The host's double jump and crouch go out to the other client.
            var pad = PlayerInput.Controls.Gameplay;
            // The two jump presses are five steps apart, so the second one happens in the air and
            // reaches the peer as a DoubleJumpFlip.
            pad.Jump.Press(); pad.Jump.Release();
            GameScene.Steps(5);
            pad.Jump.Press(); pad.Jump.Release();
            Assert.Contains(peer.ReceivedOf<MovementEffectMessage>(), m => m.Player == me.netId && m.Effect == MovementEffect.DoubleJumpFlip);
            Crouch.Press();
            GameScene.Frame();
            // Last picks the newest stance for the host's player, which is Crouched once the
            // crouch press and one frame have run.
            Assert.Equal(Stance.Crouched, peer.ReceivedOf<GolferStanceMessage>().Last(m => m.Player == me.netId).Mode);

            // The other client's effects play here.
            var origin = new Vector3(1f, 2f, 3f);
            // The down dash plays the spring-boot flip sound at the origin carried in the message.
            peer.Send(new MovementEffectMessage { Player = other.netId, Sequence = 1, Effect = MovementEffect.DownDash, Origin = origin });
            Assert.Contains(FMODUnity.RuntimeManager.Played, s => s.Event.Equals(GameManager.AudioSettings.SpringBootFlipEvent) && s.Position == origin);
            var animator = other.GetComponentInChildren<Animator>();
            // Returns the name of the clip that overrides the forward jump, or null when the
            // animator has no override controller.
            string Jump() => (animator.runtimeAnimatorController as AnimatorOverrideController)?["Player_Jump_Forward_L_Foot"]?.name;
            Assert.NotEqual("Player_Spring_Boots_Jump_Forward_L_Foot", Jump());
            // A double-jump flip with the next sequence swaps in the spring-boot jump clip after
            // one frame.
            peer.Send(new MovementEffectMessage { Player = other.netId, Sequence = 2, Effect = MovementEffect.DoubleJumpFlip });
            GameScene.Frame();
            Assert.Equal("Player_Spring_Boots_Jump_Forward_L_Foot", Jump());
        }

        [Fact]
        public void RelayStoresStancesSendsSnapshotsAndPassesOnlyNewerEffects()
        {
            var relay = new PoseRelay();
            var stances = new List<(int to, uint player, Stance mode, bool snapshot)>();
            var effects = new List<(int to, uint sequence)>();
            void Stance(int from, uint player, Stance mode, bool snapshot = false)
                => relay.Update(from, new GolferStanceMessage { Player = player, Mode = mode, Snapshot = snapshot }, (to, m) => stances.Add((to, m.Player, m.Mode, m.Snapshot)));
            bool Effect(int from, uint player, uint sequence)
            {
                int before = effects.Count;
                relay.Effect(from, new MovementEffectMessage { Player = player, Sequence = sequence }, (to, m) => effects.Add((to, m.Sequence)));
                return effects.Count > before;
            }

            // With only one sender known, connection 1 gets its own stance back, and the snapshot
            // flag is cleared on the copy that goes out.
            Stance(1, 10, SourceGolf.Stance.Crouched, snapshot: true);
            Assert.Equal(new[] { (1, 10u, SourceGolf.Stance.Crouched, false) }, stances);
            stances.Clear();
            // A new sender gets everyone's stored stance.
            Stance(2, 20, SourceGolf.Stance.Standing);
            Assert.Equal(new[] { (1, 20u, SourceGolf.Stance.Standing, false), (2, 10u, SourceGolf.Stance.Crouched, false), (2, 20u, SourceGolf.Stance.Standing, false) },
                stances.OrderBy(s => s.to).ThenBy(s => s.player));
            stances.Clear();
            // A plain update from a known sender goes to both connections.
            Stance(1, 10, SourceGolf.Stance.Sliding);
            Assert.Equal(new[] { 1, 2 }, stances.Select(s => s.to).OrderBy(t => t));
            stances.Clear();
            // With snapshot set, the sender also receives the other stored stance.
            Stance(1, 10, SourceGolf.Stance.Sliding, snapshot: true);
            Assert.Contains((1, 20u, SourceGolf.Stance.Standing, false), stances);

            // Effects go only to other connections, so 2's effect reaches connection 1. A repeated
            // sequence is dropped, as are an effect for player 10 (whose stance came from
            // connection 1) and one from the unknown connection 3.
            Assert.True(Effect(2, 20, 1));
            Assert.Equal((1, 1u), effects.Single());
            Assert.False(Effect(2, 20, 1));
            Assert.False(Effect(2, 10, 2));
            Assert.False(Effect(3, 30, 1));
            // Sequences compare with wraparound: 2^31 is newer than 1, uint.MaxValue is newer than
            // 2^31, and 1 is newer again after MaxValue.
            Assert.True(Effect(2, 20, 1u << 31));
            Assert.True(Effect(2, 20, uint.MaxValue));
            Assert.True(Effect(2, 20, 1));
            // Once connection 2 has sent a stance for player 21, effects for player 21 from
            // connection 2 pass.
            Stance(2, 21, SourceGolf.Stance.Standing);
            Assert.True(Effect(2, 21, 1));

            relay.Remove(1);
            // After connection 1, the only other recipient, is removed, nothing goes out.
            Assert.False(Effect(2, 21, 2));
        }
    }
}
