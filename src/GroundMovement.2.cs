using System;

namespace SourceGolf;

/// <summary>
/// Momentum while walking, free of Unity types: Quake-style friction and acceleration on the horizontal
/// velocity, in metres per second.
/// </summary>
static class GroundMovement {
    /// <summary>One fixed step. wishX and wishZ give the wished direction; moveSpeed is the metres per second at full deflection.</summary>
    internal static void Step(ref float x, ref float z, float wishX, float wishZ, float moveSpeed, float dt) {
        // Friction, acting below a speed of 2.4 as if at that speed. The drop is computed from the old speed
        // and scales both components equally.
        float speed = MathF.Sqrt(x * x + z * z);
        if (speed > 0) {
            // Example: at 1 m/s and dt 0.02 the drop is 2.4 × 8 × 0.02 = 0.384; at 10 m/s it is
            // 1.6.
            float drop = MathF.Max(speed, 2.4f) * 8f * dt;
            // Friction can stop the player fully but never reverses direction.
            float keep = MathF.Max(0, speed - drop) / speed;
            x *= keep;
            z *= keep;
        }

        float mag = MathF.Sqrt(wishX * wishX + wishZ * wishZ);
        if (mag <= 1e-5f) {
            return;
        }
        wishX /= mag;
        wishZ /= mag;
        // Deflection scales the target speed, capped at full deflection.
        float target = MathF.Min(mag, 1f) * moveSpeed;

        // Accelerate toward the target along the wished direction, at most 10 * target * dt per step.
        float current = x * wishX + z * wishZ;
        float add = target - current;
        // Above the target the addition is zero, so only friction slows the player.
        float accel = MathF.Max(0, MathF.Min(add, 10f * target * dt));
        x += accel * wishX;
        z += accel * wishZ;
    }
}
