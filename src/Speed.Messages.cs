/*
 * Mirror network messages that carry a player's double-jump flip sequence number, and a player's
 * stance with a snapshot flag.
 */
using Mirror;

namespace SourceGolf;

internal struct DoubleJumpFlipMessage : NetworkMessage {
    internal uint Player;
    internal uint Sequence;
}

internal struct GolferStanceMessage : NetworkMessage {
    internal uint Player;
    internal Stance Mode;
    internal bool Snapshot;
}
