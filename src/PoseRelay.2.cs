/*
 * Keeps the latest stance per connection id and forwards stance and double-jump flip messages
 * among the known connections.
 */
using Mirror;

namespace SourceGolf
{
    // Relays each peer's stance to every peer; a new peer also receives the
    // stances already known from the others.
    sealed class PoseRelay
    {
        sealed class Peer
        {
            internal GolferStanceMessage Stance;
            internal uint LastFlip;
        }

        readonly System.Collections.Generic.Dictionary<int, Peer> peers =
            new System.Collections.Generic.Dictionary<int, Peer>();

        /// <summary>
        /// A first message, a snapshot, or a stance for a different player resets the sender's
        /// entry and counts as initial, so the sender also receives every other stored stance.
        /// Snapshot is cleared before storing, so copies later sent to newcomers are never marked
        /// initial. The stance is sent to every peer, the sender included.
        /// </summary>
        internal void Update(int sender, GolferStanceMessage stance,
            System.Action<int, GolferStanceMessage> send)
        {
            var initial = stance.Snapshot;
            if (!peers.TryGetValue(sender, out var peer) || peer.Stance.Player != stance.Player)
            {
                peers[sender] = peer = new Peer();
                initial = true;
            }
            stance.Snapshot = false;
            peer.Stance = stance;
            foreach (var peerEntry in peers)
            {
                send(peerEntry.Key, stance);
                if (initial && peerEntry.Key != sender) send(sender, peerEntry.Value.Stance);
            }
        }

        /// <summary>
        /// Drops flips from unknown senders, for another player, or whose sequence isn't newer.
        /// Casting the uint difference to int keeps ordering correct across wraparound; for
        /// example, sequence 1 after 4294967295 gives +2.
        /// </summary>
        internal void Flip(int sender, DoubleJumpFlipMessage flip,
            System.Action<int, DoubleJumpFlipMessage> send)
        {
            if (!peers.TryGetValue(sender, out var peer) ||
                peer.Stance.Player != flip.Player ||
                (int)(flip.Sequence - peer.LastFlip) <= 0) return;
            peer.LastFlip = flip.Sequence;
            foreach (var id in peers.Keys) if (id != sender) send(id, flip);
        }

        internal void Remove(int connection) { peers.Remove(connection); }
        internal void Clear() { peers.Clear(); }
    }
}
