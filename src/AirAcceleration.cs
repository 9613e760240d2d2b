/*
 * Two stateless helpers for air steering: Assist can turn held forward input into a committed pure
 * sideways input, and Step adds velocity along an input direction. The velocity gain is limited
 * both by an acceleration rate and by a small cap on speed along that direction. Speed across the
 * direction is never reduced.
 */
namespace SourceGolf;
using System;

// Source-style bounded velocity-space steering, additive to Stride's air curve.
internal static class AirAcceleration
{
    // Floor one weak side input to a committed hard side input, so any width
    // can fill its reachable envelope.
    private const float Tuck = 0.2f;

    // Only applies while forward input is held. Otherwise the inputs are left
    // untouched.
    internal static void Assist(
        ref float side, ref float forward, int turn, bool allowForwardOnly) {
        if (forward <= 1e-3f) return;
        // Square only the useful tuck. Pure W keeps its zero side unless
        // forward-only turning is allowed.
        float length = MathF.Min(1f, MathF.Sqrt(side * side + forward * forward));
        // Example: side 0.5 and forward 0.5 give length 0.707, and 0.5 > 0.141, so the direction
        // is +1. Side 0.1 and forward 1 give length 1, and 0.1 is not above 0.2, so the code falls
        // back to turn or returns.
        int direction = MathF.Abs(side) > Tuck * length
            ? Math.Sign(side)
            : allowForwardOnly ? turn : 0;
        if (direction == 0) return;
        // The 0.2 gate selects direction directly. Keep the full presentation
        // impulse rather than shrinking the arc with the tiny W remainder.
        side = direction * length;
        forward = 0f;
    }

    // Source Pmove reference. The directional cap bounds the speed that can be
    // gained along the wish direction.
    internal static void Step(ref float vx, ref float vz,
        float inputX, float inputZ, float moveSpeed,
        float deltaTime, float acceleration = 10f, float directionalCap = 0.96f)
    {
        float inputLength = MathF.Sqrt(inputX * inputX + inputZ * inputZ);
        if (inputLength <= 1e-5f || moveSpeed <= 0f || deltaTime <= 0f) return;
        // One committed direction cannot exceed full analog capability. Keep
        // half-analog inputs half-analog.
        float x = inputX / inputLength;
        float z = inputZ / inputLength;
        // Example: moveSpeed 5 with full input gives wishSpeed 5 and a budget of 0.96.
        float wishSpeed = moveSpeed * MathF.Min(inputLength, 1f);
        float directionalBudget = MathF.Min(wishSpeed, directionalCap);
        float resistance = vx * x + vz * z;
        // Resistance is the current speed along the wish direction. With 0.5 already along it, the
        // room is 0.46; at 1.0 the room is negative and nothing is added.
        float room = directionalBudget - resistance;
        if (room <= 0f) return;
        // With acceleration 10, wishSpeed 5 and deltaTime 0.016, the rate allows 0.8, so a room of
        // 0.46 limits the gain to 0.46.
        float amount = MathF.Min(room,
            acceleration * wishSpeed * deltaTime);
        vx += x * amount;
        vz += z * amount;
    }
}
