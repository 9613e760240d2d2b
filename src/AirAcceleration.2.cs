using System;

namespace SourceGolf;

/// <summary>
/// Input snapping and per-direction air acceleration for air strafing.
/// </summary>
static class AirAcceleration
{
    // Snaps a live air input vector to the nearest pure direction, without changing input magnitude.
    internal static void Assist(ref float side, ref float forward, int turn, bool allowForwardOnly)
    {
        // Only forward-held input is snapped; backward or no forward input is left as it is.
        if (forward <= 0.001f) return;

        var magnitude = MathF.Min(1, MathF.Sqrt(side * side + forward * forward));
        // Side input wins once it exceeds 20% of the magnitude. Pure forward input takes the turn
        // sign only when forward-only assist is allowed.
        var direction = MathF.Abs(side) > 0.2f * magnitude ? Math.Sign(side)
            : allowForwardOnly ? turn : 0;
        if (direction == 0) return;

        side = direction * magnitude;
        forward = 0;
    }

    // Source increases speed along the wished direction only until it matches wishspeed. Caps are
    // therefore per direction, not total horizontal speed.
    internal static void Step(ref float vx, ref float vz, float inputX, float inputZ,
        float moveSpeed, float deltaTime, float acceleration = 10, float directionalCap = 0.96f)
    {
        var magnitude = MathF.Sqrt(inputX * inputX + inputZ * inputZ);
        if (magnitude <= 0.00001f || moveSpeed <= 0 || deltaTime <= 0) return;

        var wishX = inputX / magnitude;
        var wishZ = inputZ / magnitude;
        var wishSpeed = moveSpeed * MathF.Min(magnitude, 1);
        // With moveSpeed 5, cap 0.96 and 0.5 already along the wish direction, progress is 0.96 -
        // 0.5 = 0.46.
        var progress = MathF.Min(wishSpeed, directionalCap) - (vx * wishX + vz * wishZ);
        if (progress <= 0) return;

        // Each step adds at most acceleration * wishSpeed * deltaTime, and never more than the
        // remaining progress.
        var gain = MathF.Min(progress, acceleration * wishSpeed * deltaTime);
        vx += wishX * gain;
        vz += wishZ * gain;
    }
}
