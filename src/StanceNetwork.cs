/*
 * Carries stances and movement effects between players over Mirror. Tick registers the message
 * handlers while a server or a client runs, and while modded movement is on it sends the local
 * player's stance, with the slide rotation while sliding, whenever that changes; the first send of
 * a session asks for a snapshot of the others. The server passes stances and effects through one
 * PoseRelay, accepting a stance only for the sender's own player, and forgets connections that
 * have left. Clients apply a received stance to that player with CrouchSlide.ApplyRemote and play
 * a received effect. Stop unregisters the handlers and forgets everything.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace SourceGolf
{
    internal static class StanceNetwork
    {
        static readonly PoseRelay Relay = new PoseRelay();
        /// <summary>
        /// Connection ids the relay holds, so Tick can forget each one whose connection is gone.
        /// </summary>
        static readonly HashSet<int> Relayed = new HashSet<int>();
        static bool serverHandlers, clientHandlers;
        /// <summary>
        /// The last stance sent; sent stays false until the first send, which asks for a snapshot.
        /// </summary>
        static bool sent;
        static uint sentPlayer;
        static Stance sentMode;
        static Quaternion sentRotation;
        /// <summary>
        /// Number of the last effect sent; the first is 1.
        /// </summary>
        static uint effectSequence;

        internal static void Tick()
        {
            if (NetworkServer.active)
            {
                if (!serverHandlers)
                {
                    NetworkServer.RegisterHandler<GolferStanceMessage>(OnServerStance);
                    NetworkServer.RegisterHandler<MovementEffectMessage>(OnServerEffect);
                    serverHandlers = true;
                }
                ForgetLeft();
            }
            else StopServer();
            if (NetworkClient.active)
            {
                if (!clientHandlers)
                {
                    NetworkClient.RegisterHandler<GolferStanceMessage>(OnClientStance);
                    NetworkClient.RegisterHandler<MovementEffectMessage>(OnClientEffect);
                    clientHandlers = true;
                }
                SendStance();
            }
            else StopClient();
        }

        internal static void Stop()
        {
            StopServer();
            StopClient();
        }

        /// <summary>
        /// Sent only after this session's first stance, so the relay knows the sender and the host
        /// takes these messages. Sequence 0 is skipped, since the relay counts it as seen.
        /// </summary>
        internal static void SendEffect(PlayerMovement player, MovementEffect effect, Vector3 origin)
        {
            if (!sent || !player || !NetworkClient.ready) return;
            if (++effectSequence == 0) effectSequence = 1;
            NetworkClient.Send(new MovementEffectMessage { Player = player.netId, Sequence = effectSequence, Effect = effect, Origin = origin });
        }

        /// <summary>
        /// Only while modded movement is on, which means the host runs this version. Losing it, or
        /// the local player, makes the next send ask for a snapshot again. A slide rotation that
        /// turned by less than one degree is not sent again.
        /// </summary>
        static void SendStance()
        {
            PlayerMovement player = GameManager.LocalPlayerMovement;
            if (!Plugin.MovementEnabled || !player || !NetworkClient.ready) { sent = false; return; }
            Stance mode = CrouchSlide.Mode(player);
            Quaternion rotation = mode == Stance.Sliding ? CrouchSlide.SlideRotation(player) : Quaternion.identity;
            if (sent && sentPlayer == player.netId && sentMode == mode && Quaternion.Angle(sentRotation, rotation) < 1f) return;
            NetworkClient.Send(new GolferStanceMessage { Player = player.netId, Mode = mode, Snapshot = !sent, Rotation = rotation });
            sent = true;
            sentPlayer = player.netId;
            sentMode = mode;
            sentRotation = rotation;
        }

        static void OnServerStance(NetworkConnectionToClient connection, GolferStanceMessage stance)
        {
            if (!IsOwnPlayer(connection, stance.Player)) return;
            Relayed.Add(connection.connectionId);
            Relay.Update(connection.connectionId, stance, SendTo);
        }

        static void OnServerEffect(NetworkConnectionToClient connection, MovementEffectMessage effect) =>
            Relay.Effect(connection.connectionId, effect, SendTo);

        /// <summary>
        /// The host's own connection speaks for the local player, any other for its registered
        /// remote player.
        /// </summary>
        static bool IsOwnPlayer(NetworkConnectionToClient connection, uint player)
        {
            PlayerInfo info = null;
            if (connection == NetworkServer.localConnection) info = GameManager.LocalPlayerInfo;
            else if (GameManager.RemotePlayerPerConnectionId.TryGetValue(connection.connectionId, out var remote)) info = remote;
            return info && info.netId == player;
        }

        /// <summary>
        /// A connection that has left since the relay stored it is skipped.
        /// </summary>
        static void SendTo<T>(int connectionId, T message) where T : struct, NetworkMessage
        {
            if (NetworkServer.connections.TryGetValue(connectionId, out var target)) target.Send(message);
        }

        static void ForgetLeft() => Relayed.RemoveWhere(id =>
        {
            if (NetworkServer.connections.TryGetValue(id, out _)) return false;
            Relay.Remove(id);
            return true;
        });

        /// <summary>
        /// The local player applies its own stance itself, so the copy the relay sends back is
        /// ignored by ApplyRemote.
        /// </summary>
        static void OnClientStance(GolferStanceMessage stance)
        {
            if (Plugin.MovementEnabled && TryFindPlayer(stance.Player, out var player))
                CrouchSlide.ApplyRemote(player, stance.Mode, stance.Rotation);
        }

        static void OnClientEffect(MovementEffectMessage effect)
        {
            if (!Plugin.MovementEnabled || !TryFindPlayer(effect.Player, out var player) || player.isLocalPlayer) return;
            if (effect.Effect == MovementEffect.DownDash) DownDashEffect.Play(effect.Origin);
            else if (effect.Effect == MovementEffect.DoubleJumpFlip) TravelAnimation.RequestFlip(player);
        }

        static bool TryFindPlayer(uint netId, out PlayerMovement player)
        {
            player = null;
            return NetworkClient.spawned.TryGetValue(netId, out var identity) && identity
                && identity.TryGetComponent(out player) && player;
        }

        static void StopServer()
        {
            if (serverHandlers)
            {
                NetworkServer.UnregisterHandler<GolferStanceMessage>();
                NetworkServer.UnregisterHandler<MovementEffectMessage>();
                serverHandlers = false;
            }
            Relay.Clear();
            Relayed.Clear();
        }

        static void StopClient()
        {
            if (clientHandlers)
            {
                NetworkClient.UnregisterHandler<GolferStanceMessage>();
                NetworkClient.UnregisterHandler<MovementEffectMessage>();
                clientHandlers = false;
            }
            sent = false;
            effectSequence = 0;
        }
    }
}
