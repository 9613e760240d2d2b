/*
 * Relays stance updates between connections keyed by integer id. Each stance is stored and
 * forwarded to every registered peer, including the sender. A sender that is new, has changed
 * player, or asks for a snapshot also receives every other peer's stored stance. Movement effects
 * go only to other peers, and only when their sequence is newer than the last one relayed for that
 * sender.
 */
using System.Collections.Generic;

namespace SourceGolf
{
    /// <summary>Persists each pose and gives late joiners one snapshot without replaying old ticks.</summary>
    sealed class PoseRelay
    {
        readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();

        sealed class Peer
        {
            internal GolferStanceMessage Stance;
            internal uint LastEffect;
        }

        internal void Update(int sender, GolferStanceMessage stance, System.Action<int, GolferStanceMessage> send)
        {
            bool snapshot = stance.Snapshot;
            // A different Player under the same connection id counts as a new peer, which resets
            // its effect sequence and forces a snapshot.
            if (!peers.TryGetValue(sender, out var peer) || peer.Stance.Player != stance.Player)
            {
                peers[sender] = peer = new Peer();
                snapshot = true;
            }
            // Snapshot is cleared before storing and forwarding, so stored and relayed stances
            // never ask receivers for a snapshot.
            stance.Snapshot = false;
            peer.Stance = stance;
            foreach (var target in peers)
            {
                send(target.Key, stance);
                if (snapshot && target.Key != sender) send(sender, target.Value.Stance);
            }
        }
        internal void Effect(int sender, MovementEffectMessage effect, System.Action<int, MovementEffectMessage> send)
        {
            // The wrapped signed difference treats 1 after uint.MaxValue as newer (difference 2),
            // while duplicates and older sequences are dropped. A fresh peer starts at 0, so
            // sequence 0 is dropped. Effects from unknown senders or for a mismatched player are
            // dropped as well.
            if (!peers.TryGetValue(sender, out var peer) || peer.Stance.Player != effect.Player || unchecked((int)(effect.Sequence - peer.LastEffect)) <= 0) return;
            peer.LastEffect = effect.Sequence;
            foreach (var target in peers.Keys) if (target != sender) send(target, effect);
        }
        internal void Remove(int connection) => peers.Remove(connection);
        internal void Clear() => peers.Clear();
    }
}
