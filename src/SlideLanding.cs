/*
 * Records the player's take-offs and landings and turns a counted landing into a 0 to 1 factor
 * that eases sliding back in. Callers report lost support through Airborne, a proven ledge
 * clearance through MarkClearance and regained support through Grounded. Recovery and
 * SlideRecovery then read the stored touchdown time and landing speed each tick.
 */
using System;

namespace SourceGolf {
    internal sealed class SlideLanding {
        private const float RecoverySeconds = 0.9f;
        private bool grounded, launched, clearedLedge;
        /// <summary>
        /// NaN means no airborne period is being timed.
        /// </summary>
        private double leftGround = double.NaN;
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, so Recovery returns 1 until a counted
        /// landing.
        /// </summary>
        private double touchdown = double.NegativeInfinity;
        private float landingSpeed;
        private float downhillTime;

        internal void Reset() {
            grounded = launched = clearedLedge = false;
            leftGround = double.NaN;
            touchdown = double.NegativeInfinity;
            EndSlide();
        }

        internal void Airborne(double now, bool launch = false) {
            EndSlide();
            // Remember the launch instant across touching systems, but never
            // restart an already-counted clearance. This lets a lip slightly
            // miss the trace ray prove that the ledge is no longer supporting
            // us without making normal slope transitions recoverable hops.
            if ((grounded || launch) && double.IsNaN(leftGround)) leftGround = now;
            grounded = false;
            launched |= launch;
            // A launch discards the earlier touchdown, so the old landing ramp cannot carry over.
            if (launch) touchdown = double.NegativeInfinity;
        }

        internal bool NeedsClearance => !double.IsNaN(leftGround) && !launched && !clearedLedge;

        // Consume the lip's first positive physical proof of the support edge.
        // Later pure normal sweeps no longer know whether that ray was shadowed
        // by the first terrain polygon, and must not erase the landing
        // classification before the timeout can see the clearance.
        internal void MarkClearance() => clearedLedge = true;

        internal void Grounded(double now, float horizontalSpeed) {
            // A landing counts after a launch, or after a proven clearance with at least 0.12 s in
            // the air.
            if (launched || clearedLedge && now - leftGround >= .12d) {
                // Ticks past the recovery window still refresh actual touchdown
                // so another airborne period can qualify. Normal tangential
                // slope flight keeps its original continuous momentum.
                touchdown = now;
                landingSpeed = horizontalSpeed;
            }
            grounded = true;
            leftGround = double.NaN;
            launched = clearedLedge = false;
        }

        internal float Recovery(double now) {
            // Delay grows with landing speed: 6 or less gives 0.08 s, 37 or more gives 1.7 s, and
            // 21.5 gives (21.5-6)/31 = 0.5, Smooth 0.5, so 0.08 + 0.81 = 0.89 s.
            float delay = .08f + 1.62f * Smooth((landingSpeed - 6f) / 31f);
            // Stays 0 until the delay passes, then rises to 1 over the next 0.9 s.
            return Smooth(((float)(now - touchdown) - delay) / RecoverySeconds);
        }

        internal void EndSlide() => downhillTime = 0f;

        // Once a landing impulse is consumed, classify the true plane under
        // the player every tick. Braking stays protected while its sampled
        // descent is downhill, and recovers only on flatter ground.
        internal float SlideRecovery(double tickStart, float descent, float dt) {
            // The counter gains dt when the sampled descent reaches the threshold and loses dt
            // otherwise.
            float trend = descent >= .08715574f ? dt : -dt;
            // A half step estimates the counter at mid-tick, matching the time passed to Recovery.
            float before = Math.Clamp(downhillTime + .5f * trend, 0f, RecoverySeconds);
            downhillTime = Math.Clamp(downhillTime + trend, 0f, RecoverySeconds);
            var downhill = 1f - before / RecoverySeconds;
            // The smaller limit wins, so neither term alone restores full sliding.
            return Math.Min(Recovery(tickStart + .5d * dt), Smooth(downhill));
        }

        internal static float Smooth(float value) {
            float t = Math.Clamp(value, 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }
}
