/*
 * Holds the tunable movement constants and the small formulas that use them: slide steering and
 * drag, double-jump speed, item escapes, the jump timing window, dash speed carry and dash charge
 * counting. Encode writes every setting as 22 invariant-culture fields joined by '|'. TryDecode
 * reads that form back and rejects the whole string if any field is missing, malformed or out of
 * range.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SourceGolf
{
    sealed class MovementTuning
    {
        internal float Acceleration = 10f;
        internal float DirectionalCap = 0.96f;
        internal bool AllowForwardOnlyAssist = true;
        internal float RechargeSeconds = 5f;
        internal bool PreserveDashSpeed = true;
        internal float JumpBoost = 3.5f;

        internal float DoubleJumpLiftMultiplier = 1.15f;
        internal float DoubleJumpUpwardCarry = 0.5f;
        internal float RocketEscapeSpeedRetention = 0.85f;

        internal float RifleEscapeSpeedRetention = 0.85f;
        internal float DashTurn = 100f;
        internal float RifleTurn = 100f;
        internal float RocketTurn = 35f;

        internal float DashLookPercent = 35f;
        internal float RocketLookPercent = 20f;

        internal float SlideEntry = 7.8f;
        internal float SlideExit = 2.5f;
        internal float SlideEarlyDrag = 0.2f;
        internal float SlideLateDrag = 2f;
        internal float SlideTurn = 540f;

        /// <summary>
        /// Jump window bounds in milliseconds; a CloseMs of zero means the window never closes.
        /// </summary>
        internal int OpenMs;
        internal int CloseMs;

        /// <summary>
        /// Turns by at most SlideTurn * dt * input degrees, never past the error, and returns the
        /// signed turn. Retained is exp(-0.44 x), where x = (a - b) - (sin a - sin b) for the start
        /// and end errors in radians, so small corrections cost little. For example, turning from
        /// 90 to 0 degrees gives x = 1.571 - 1 = 0.571 and retained about 0.78.
        /// </summary>
        internal float SteerSlide(float errorDegrees, float input, float dt, out float retained)
        {
            var error = Math.Abs(errorDegrees);
            var applied = Math.Min(error, SlideTurn * dt * input);
            var start = error * (MathF.PI / 180f);
            var end = (error - applied) * (MathF.PI / 180f);
            var xy = Math.Max(0f, start - end - (MathF.Sin(start) - MathF.Sin(end)));
            retained = MathF.Exp(-0.44f * xy);
            return Math.Sign(errorDegrees) * applied;
        }

        /// <summary>
        /// Speed must reach SlideEntry, except downhill, where any speed above 0.1 is enough.
        /// </summary>
        internal bool CanStartSlide(float speed, bool downhill) { return speed >= SlideEntry || (downhill && speed > .1f); }

        /// <summary>
        /// Splits dt into the part still inside the grace period and the rest, applying the early
        /// and late drag rates to each. For example, grace 0.1, elapsed 0.05 and dt 0.1 give
        /// exp(-0.2*0.05 - 2*0.05), about 0.896.
        /// </summary>
        internal float SlideRetention(float elapsed, float grace, float dt)
        {
            var early = Math.Min(dt, Math.Max(0f, grace - elapsed));
            return MathF.Exp(-SlideEarlyDrag * early - SlideLateDrag * (dt - early));
        }

        /// <summary>
        /// Upward speed adds a carry capped at half the jump speed, and the result never lowers a
        /// faster upward speed. With jump 5 and vertical 2, carry is 1 and the result is max(2,
        /// 5*1.15 + 1) = 6.75.
        /// </summary>
        internal float DoubleJumpSpeed(float verticalSpeed, float jumpSpeed)
        {
            var carry = Math.Min(Math.Max(0f, verticalSpeed) * DoubleJumpUpwardCarry, .5f * jumpSpeed);
            return Math.Max(verticalSpeed, jumpSpeed * DoubleJumpLiftMultiplier + carry);
        }

        /// <summary>
        /// Scales horizontal speed by retention and raises vertical speed to at least jumpSpeed.
        /// </summary>
        internal static void ApplyItemEscape(ref float x, ref float y, ref float z,
            float jumpSpeed, float retention)
        {
            x *= retention;
            z *= retention;
            y = Math.Max(y, jumpSpeed);
        }

        /// <summary>
        /// Both times are in seconds; a press counts from OpenMs after start, up to CloseMs unless
        /// CloseMs is 0.
        /// </summary>
        internal bool InJumpWindow(double start, double press)
        {
            return press >= start + OpenMs / 1000.0 &&
                (CloseMs == 0 || press <= start + CloseMs / 1000.0);
        }

        /// <summary>
        /// Only ever raises horizontal speed: it scales x and z up to the incoming speed, keeping
        /// their direction, and does nothing when disabled, stationary or already faster.
        /// </summary>
        internal void CarryDashSpeed(float incoming, ref float x, ref float z)
        {
            var speed = MathF.Sqrt(x * x + z * z);
            if (!PreserveDashSpeed || speed <= 0f || incoming <= speed) return;
            var scale = incoming / speed;
            x *= scale;
            z *= scale;
        }

        /// <summary>
        /// Counts from the time the pool will be full, removing one charge per RechargeSeconds
        /// still remaining, never going below zero. With capacity 2, a 5 s recharge and full in 7.5
        /// s, the result is 2 - 1.5 = 0.5 charges.
        /// </summary>
        internal double Charges(double fullAt, double now, int capacity)
        {
            return Math.Max(0d, capacity - Math.Max(0d, fullAt - now) / RechargeSeconds);
        }

        internal string Encode()
        {
            return FormattableString.Invariant($"{Acceleration:R}|{DirectionalCap:R}|{AllowForwardOnlyAssist}|{RechargeSeconds:R}|{PreserveDashSpeed}|{JumpBoost:R}|{OpenMs}|{CloseMs}|{DoubleJumpLiftMultiplier:R}|{DoubleJumpUpwardCarry:R}|{RocketEscapeSpeedRetention:R}|{SlideEntry:R}|{SlideExit:R}|{SlideEarlyDrag:R}|{SlideLateDrag:R}|{SlideTurn:R}|{DashTurn:R}|{RifleTurn:R}|{RocketTurn:R}|{RifleEscapeSpeedRetention:R}|{DashLookPercent:R}|{RocketLookPercent:R}");
        }

        internal static bool TryDecode(string value, out MovementTuning tuning)
        {
            tuning = null;
            // Strings longer than 384 characters are refused before any splitting.
            if (string.IsNullOrEmpty(value) || value.Length > 384) return false;
            var fields = value.Split('|');
            var loaded = new MovementTuning();
            // Fields are read in Encode's order, and && stops at the first failure, so a partly
            // filled result is discarded. NumberStyles.None rejects signs on the millisecond
            // values. CloseMs must be 0 or at least OpenMs, and SlideExit may not exceed the
            // SlideEntry parsed just before it.
            var valid = fields.Length == 22 &&
                ReadFloat(fields[0], 0f, out loaded.Acceleration) &&
                ReadFloat(fields[1], 0f, out loaded.DirectionalCap) &&
                bool.TryParse(fields[2], out loaded.AllowForwardOnlyAssist) &&
                ReadFloat(fields[3], .001f, out loaded.RechargeSeconds) &&
                bool.TryParse(fields[4], out loaded.PreserveDashSpeed) &&
                ReadFloat(fields[5], 0f, out loaded.JumpBoost) &&
                int.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out loaded.OpenMs) &&
                int.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out loaded.CloseMs) &&
                (loaded.CloseMs == 0 || loaded.CloseMs >= loaded.OpenMs) &&
                ReadFloat(fields[8], 0f, out loaded.DoubleJumpLiftMultiplier) &&
                ReadFloat(fields[9], 0f, out loaded.DoubleJumpUpwardCarry, 1f) &&
                ReadFloat(fields[10], 0f, out loaded.RocketEscapeSpeedRetention, 1f) &&
                ReadFloat(fields[11], .1f, out loaded.SlideEntry) &&
                ReadFloat(fields[12], 0f, out loaded.SlideExit, loaded.SlideEntry) &&
                ReadFloat(fields[13], 0f, out loaded.SlideEarlyDrag) &&
                ReadFloat(fields[14], 0f, out loaded.SlideLateDrag) &&
                ReadFloat(fields[15], 0f, out loaded.SlideTurn) &&
                ReadFloat(fields[16], 0f, out loaded.DashTurn, 720f) &&
                ReadFloat(fields[17], 0f, out loaded.RifleTurn, 720f) &&
                ReadFloat(fields[18], 0f, out loaded.RocketTurn, 720f) &&
                ReadFloat(fields[19], 0f, out loaded.RifleEscapeSpeedRetention, 1f) &&
                ReadFloat(fields[20], 0f, out loaded.DashLookPercent, 100f) &&
                ReadFloat(fields[21], 0f, out loaded.RocketLookPercent, 100f);
            if (!valid) return false;
            tuning = loaded;
            return true;
        }

        /// <summary>
        /// The range is inclusive; NaN fails both comparisons, and infinities fall outside the
        /// float range, so both are rejected.
        /// </summary>
        static bool ReadFloat(string value, float min, out float result,
            float max = float.MaxValue)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
                result >= min && result <= max;
        }
    }
}
