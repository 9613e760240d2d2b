/*
 * Defines byte-sized stance and effect codes, the Mirror message that carries a player's stance,
 * a snapshot flag and a rotation, and the one that carries a numbered effect and its origin.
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

    /// <summary>
    /// A movement effect to play on the other clients; Sequence rises with each effect a player
    /// sends, so the relay can drop repeats.
    /// </summary>
    internal struct MovementEffectMessage : NetworkMessage {
        internal uint Player;
        internal uint Sequence;
        internal MovementEffect Effect;
        internal Vector3 Origin;
    }

}
