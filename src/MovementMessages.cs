/*
 * Defines byte-sized stance and effect codes, and the Mirror message that carries a player's
 * stance, a snapshot flag and a rotation.
 */
using Mirror;
using UnityEngine;

namespace SourceGolf {
    internal enum Stance : byte {
        Standing,
        Crouched,
        Sliding
    }

    internal enum MovementEffect : byte {
        DoubleJumpFlip,
        DownDash
    }

    internal struct GolferStanceMessage : NetworkMessage {
        internal uint Player;
        internal Stance Mode;
        internal bool Snapshot;
        internal Quaternion Rotation;
    }

}
