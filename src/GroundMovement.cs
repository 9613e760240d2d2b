/*
 * Applies one step of friction and then acceleration to a horizontal velocity passed by reference,
 * given a wish direction, a top speed and a time step.
 */
using System;

namespace SourceGolf
{
    // Source-style ground friction and acceleration on the horizontal velocity.
    internal static class GroundMovement
    {
        internal static void Step(ref float x, ref float z, float wishX, float wishZ,
            float moveSpeed, float dt)
        {
            var speed = MathF.Sqrt(x * x + z * z);
            // Friction with a stop speed floor; the loss is clamped so the
            // velocity never reverses.
            if (speed > 0f)
            {
                // Speeds below 2.4 use 2.4, so slow motion stops quickly: at speed 1 and dt 0.02
                // the drop is 0.384 and the scale is 0.616; at speed 10 the drop is 1.6 and the
                // scale is 0.84.
                var drop = MathF.Max(speed, 2.4f) * 8f * dt;
                var scale = MathF.Max(0f, speed - drop) / speed;
                x *= scale;
                z *= scale;
            }

            var length = MathF.Sqrt(wishX * wishX + wishZ * wishZ);
            if (length <= 1.0e-5f) return;

            var wx = wishX / length;
            var wz = wishZ / length;
            // Input longer than 1 is clamped, so diagonal input never asks for more than
            // moveSpeed.
            var target = MathF.Min(length, 1f) * moveSpeed;
            // Accelerate toward the target speed along the wish direction, at most
            // ten times the target speed per second.
            var add = MathF.Min(target - (x * wx + z * wz), 10f * target * dt);
            if (add > 0f)
            {
                x += add * wx;
                z += add * wz;
            }
        }
    }
}
