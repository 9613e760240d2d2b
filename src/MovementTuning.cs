/*
 * Holds one set of movement tuning values plus the math that movement code applies each physics
 * step: slide steering, drag and downhill speed, dash and jump bonuses, item escape velocity and
 * the jump timing window. Methods read the fields and write only their ref and out parameters.
 * Encode and TryDecode carry all thirty fields as pipe-separated invariant text, and TryDecode
 * yields an instance only when every field passes.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SourceGolf
{
    internal sealed class MovementTuning
    {
        internal float Acceleration = 10f;
        internal float DirectionalCap = 0.96f;
        internal bool AllowForwardOnlyAssist = true;
        internal float RechargeSeconds = 6.5f;
        internal bool PreserveDashSpeed = true;
        internal float DashJumpBoostPercent = 100f;
        internal float DiveLaunch = 12f, DiveDecay = 0.46f, EarlyExit = 14f, LateExit = 13.5f, EarlySpeed = 9.8f, LateSpeed = 8f;
        /// <summary>
        /// A CloseMs of zero leaves the jump window with no upper end.
        /// </summary>
        internal int OpenMs, CloseMs;
        internal float DoubleJumpLiftMultiplier = 1.15f, DoubleJumpUpwardCarry = 0.5f;
        internal float RocketEscapeSpeedRetention = 0.85f, RifleEscapeSpeedRetention = 0.85f;
        internal float RocketMaxJumpCancelSpeed = 35f, RifleMaxJumpCancelSpeed = 35f;
        internal float DashTurn = 100f, RifleTurn = 100f, RocketTurn = 35f;
        internal float DashLookPercent = 35f, RocketLookPercent = 20f;
        internal float SlideEntry = 7.8f, SlideExit = 2.5f;
        internal float SlideEarlyDrag = .4f, SlideLateDrag = 1.6f, SlideTurn = 540f;

        /// <summary>
        /// Turns at most SlideTurn degrees per second times input, never past the error, and keeps
        /// speed by the exponent of the angular loss. Example: error 90, input 1 and dt 0.02 turn
        /// 10.8 degrees and keep about 0.928.
        /// </summary>
        internal float SteerSlide(float errorDegrees, float input, float dt, out float retained)
        {
            float e = Math.Abs(errorDegrees);
            float yaw = Math.Min(e, SlideTurn * dt * input);
            float source = e * Mathf.Deg2Rad, target = (e - yaw) * Mathf.Deg2Rad;
            float yawLoss = Math.Max(0f, source - target - (MathF.Sin(source) - MathF.Sin(target)));
            retained = MathF.Exp(-0.44f * yawLoss);
            return Math.Sign(errorDegrees) * yaw;
        }

        internal bool CanStartSlide(float speed, bool downhill) { return speed >= SlideEntry || (downhill && speed > 0.1f); }

        /// <summary>
        /// Returns this step's speed factor, never below zero; zero speed returns 1 rather than
        /// divide by it. Each drag term is divided by its default, so defaults give 0.02 early and
        /// 1 late, and braking is sampled at the speed reached after half the step.
        /// </summary>
        internal float SlideRetention(float horizontalSpeed, float recovery, float dt, bool ice = false)
        {
            if (horizontalSpeed <= 0f) return 1f;
            float drag = ((1 - recovery) * .02f * (SlideEarlyDrag / .4f) + recovery * (SlideLateDrag / 1.6f)) * (ice ? .9f : 1f);
            float atHalf = Math.Max(0f, horizontalSpeed - .5f * dt * drag * Braking(horizontalSpeed));
            return Math.Max(0f, 1f - dt * drag * Braking(atHalf) / horizontalSpeed);
        }

        /// <summary>
        /// Braking is 2.7 plus 14 times SlideLanding.Smooth, whose argument runs from 0 at speed 13
        /// to 1 at speed 35.
        /// </summary>
        private static float Braking(float speed) { return 2.7f + 14f * SlideLanding.Smooth((speed - 13f) / 22f); }

        /// <summary>
        /// Falling speed gains 6 downward, so -3 becomes -9; any other speed becomes a flat -8.
        /// </summary>
        internal static float DownDashSpeed(float verticalSpeed) { return verticalSpeed < 0f ? verticalSpeed - 6f : -8f; }

        private static readonly (float, float)[] DownhillCurves = { (0.1f, 28f), (0.385f, 23f), (0.9f, 19.6f), (1.4f, 19f), (1.5f, 21f) };
        /// <summary>
        /// Gain equals Item1 at speed 8 and falls with the fourth power of speed over Item2; row 0
        /// at speed 28 gives about 0.05.
        /// </summary>
        private static float CurveGain(int row, float horizontalSpeed)
        {
            var curve = DownhillCurves[row];
            float reference = 8f / curve.Item2;
            float u = horizontalSpeed / curve.Item2;
            float reference2 = reference * reference;
            float u2 = u * u;
            return curve.Item1 * (1f + reference2 * reference2) / (1f + u2 * u2);
        }

        private static float Blend(float from, float to, float t) { return from + (to - from) * (t * t * (3f - 2f * t)); }

        internal static float DownhillSlideSpeed(float speed, float gravitySpeed, float descent, float retention, float dt)
        {
            float angle = MathF.Asin(Math.Clamp(descent, 0f, 1f)) * Mathf.Rad2Deg;
            float cosine = MathF.Max(0.01f, MathF.Cos(angle * Mathf.Deg2Rad)), alongRamp = speed * cosine;
            // Up to 10 degrees uses row 0, and each further 5 degrees moves one more row, clamped
            // at the last; 12.5 degrees blends rows 0 and 1 halfway.
            float rampValue = Math.Clamp((angle - 10f) / 5f, 0f, DownhillCurves.Length - 1);
            int floor = (int)rampValue;
            float gain = CurveGain(floor, alongRamp);
            if (rampValue > floor) gain = Blend(gain, CurveGain(floor + 1, alongRamp), rampValue - floor);
            float accelerated = Math.Min(gravitySpeed, speed + gain * dt / cosine);
            // Under 5 degrees the result fades from retained gravity speed on flat ground to the
            // accelerated speed.
            return angle < 5f ? Blend(gravitySpeed * retention, accelerated, angle / 5f) : accelerated;
        }

        /// <summary>
        /// Example: run 8 and speed 14 give a 2.5 base, minus 1 carried and 0.5 excess, so 1.0,
        /// above the 0.75 floor, then scaled by DashJumpBoostPercent.
        /// </summary>
        internal float DiveJumpBonus(float runSpeed, float horizontalSpeed)
        {
            float carried = Math.Clamp(horizontalSpeed - 1.5f * runSpeed, 0, 0.125f * runSpeed);
            float excess = 0.5f * Math.Max(0f, horizontalSpeed - 1.625f * runSpeed);
            return Math.Max(0.3125f * runSpeed - carried - excess, horizontalSpeed * 0.053333335f) * (DashJumpBoostPercent / 100f);
        }

        /// <summary>
        /// 1 up to DiveLaunch or with preservation off, 0 from nativeLaunch up, smooth between; if
        /// nativeLaunch is not above DiveLaunch, the second test prevents a zero divisor.
        /// </summary>
        internal float OrdinaryWeight(float incoming, float nativeLaunch)
        {
            if (!PreserveDashSpeed || incoming <= DiveLaunch) return 1f;
            if (incoming >= nativeLaunch) return 0f;
            return 1f - SlideLanding.Smooth((incoming - DiveLaunch) / (nativeLaunch - DiveLaunch));
        }

        internal float OnFootJumpBonus(float speed, float unobstructed, float weight, float runSpeed)
        {
            // Bonus up to an exit target blended from LateExit at LateSpeed to EarlyExit at
            // EarlySpeed; with defaults, speed 9 targets about 13.79, a bonus of 4.79.
            float Top(float horizontal)
            {
                float t = Math.Clamp((horizontal - LateSpeed) / (EarlySpeed - LateSpeed), 0, 1);
                return Math.Max(0, Blend(LateExit, EarlyExit, t) - horizontal);
            }
            float full = DiveJumpBonus(runSpeed, speed);
            if (weight <= 0f) return full;
            float restored = Math.Min(Top(speed), Top(unobstructed)) * (DashJumpBoostPercent / 100f);
            return full + weight * (restored - full);
        }

        /// <summary>
        /// Example: jump 10 and vertical 4 carry 2, giving 11.5 + 2 = 13.5; the result never drops
        /// below the current vertical speed.
        /// </summary>
        internal float DoubleJumpSpeed(float verticalSpeed, float jumpSpeed)
        {
            float carried = Math.Min(Math.Max(0f, verticalSpeed) * DoubleJumpUpwardCarry, .5f * jumpSpeed);
            return Math.Max(verticalSpeed, jumpSpeed * DoubleJumpLiftMultiplier + carried);
        }

        /// <summary>
        /// Example: (30, 40) at 0.85 retention becomes (25.5, 34), length 42.5, which is then
        /// capped at 35 to (21, 28).
        /// </summary>
        internal void ApplyItemEscape(ref float x, ref float y, ref float z, float jumpSpeed, bool rifle)
        {
            float retention = rifle ? RifleEscapeSpeedRetention : RocketEscapeSpeedRetention;
            float limit = rifle ? RifleMaxJumpCancelSpeed : RocketMaxJumpCancelSpeed;
            x *= retention; z *= retention;
            float speed = MathF.Sqrt(x * x + z * z);
            if (speed > limit) { float scale = limit / speed; x *= scale; z *= scale; }
            y = Math.Max(y, jumpSpeed);
        }

        /// <summary>
        /// Both ends are inclusive: start 10 with 50 and 200 ms accepts presses from 10.05 to 10.2
        /// seconds.
        /// </summary>
        internal bool InJumpWindow(double start, double press)
        {
            return press >= start + OpenMs / 1000.0 && (CloseMs == 0 || press <= start + CloseMs / 1000.0);
        }

        /// <summary>
        /// Only raises speed, keeping direction; zero velocity stays zero.
        /// </summary>
        internal void CarryDashSpeed(float incoming, ref float x, ref float z)
        {
            float speed = MathF.Sqrt(x * x + z * z);
            if (!PreserveDashSpeed || speed <= 0f || incoming <= speed) return;
            float scale = incoming / speed;
            x *= scale;
            z *= scale;
        }

        /// <summary>
        /// This order is the positional format TryDecode reads; R keeps floats round-trippable.
        /// </summary>
        internal string Encode()
        {
            return FormattableString.Invariant($"{Acceleration:R}|{DirectionalCap:R}|{AllowForwardOnlyAssist}|{RechargeSeconds:R}|{PreserveDashSpeed}|{DashJumpBoostPercent:R}|{OpenMs}|{CloseMs}|{DoubleJumpLiftMultiplier:R}|{DoubleJumpUpwardCarry:R}|{RocketEscapeSpeedRetention:R}|{SlideEntry:R}|{SlideExit:R}|{SlideEarlyDrag:R}|{SlideLateDrag:R}|{SlideTurn:R}|{DashTurn:R}|{RifleTurn:R}|{RocketTurn:R}|{RifleEscapeSpeedRetention:R}|{DashLookPercent:R}|{RocketLookPercent:R}|{RocketMaxJumpCancelSpeed:R}|{RifleMaxJumpCancelSpeed:R}|{DiveLaunch:R}|{DiveDecay:R}|{EarlyExit:R}|{LateExit:R}|{EarlySpeed:R}|{LateSpeed:R}");
        }

        internal static bool TryDecode(string value, out MovementTuning tuning)
        {
            tuning = null;
            if (string.IsNullOrEmpty(value) || value.Length > 384) return false;
            string[] p = value.Split('|');
            var result = new MovementTuning();
            // Cross-field rules: CloseMs is 0 or at least OpenMs, SlideExit at most SlideEntry,
            // LateExit at most EarlyExit, and EarlySpeed above LateSpeed so that Top's divisor
            // stays positive; any failure leaves tuning null.
            if (p.Length != 30 || !ReadFloat(p[0], 0, out result.Acceleration) || !ReadFloat(p[1], 0, out result.DirectionalCap) || !bool.TryParse(p[2], out result.AllowForwardOnlyAssist) || !ReadFloat(p[3], .001f, out result.RechargeSeconds) || !bool.TryParse(p[4], out result.PreserveDashSpeed) || !ReadFloat(p[5], 0, out result.DashJumpBoostPercent) || !int.TryParse(p[6], NumberStyles.None, CultureInfo.InvariantCulture, out result.OpenMs) || !int.TryParse(p[7], NumberStyles.None, CultureInfo.InvariantCulture, out result.CloseMs) || result.CloseMs != 0 && result.CloseMs < result.OpenMs || !ReadFloat(p[8], 0, out result.DoubleJumpLiftMultiplier) || !ReadFloat(p[9], 0, out result.DoubleJumpUpwardCarry, 1) || !ReadFloat(p[10], 0, out result.RocketEscapeSpeedRetention, 1) || !ReadFloat(p[11], .1f, out result.SlideEntry) || !ReadFloat(p[12], 0, out result.SlideExit, result.SlideEntry) || !ReadFloat(p[13], 0, out result.SlideEarlyDrag) || !ReadFloat(p[14], 0, out result.SlideLateDrag) || !ReadFloat(p[15], 0, out result.SlideTurn) || !ReadFloat(p[16], 0, out result.DashTurn, 720) || !ReadFloat(p[17], 0, out result.RifleTurn, 720) || !ReadFloat(p[18], 0, out result.RocketTurn, 720) || !ReadFloat(p[19], 0, out result.RifleEscapeSpeedRetention, 1) || !ReadFloat(p[20], 0, out result.DashLookPercent, 100) || !ReadFloat(p[21], 0, out result.RocketLookPercent, 100) || !ReadFloat(p[22], 0, out result.RocketMaxJumpCancelSpeed) || !ReadFloat(p[23], 0, out result.RifleMaxJumpCancelSpeed) || !ReadFloat(p[24], .1f, out result.DiveLaunch) || !ReadFloat(p[25], 0, out result.DiveDecay) || !ReadFloat(p[26], 0, out result.EarlyExit) || !ReadFloat(p[27], 0, out result.LateExit, result.EarlyExit) || !ReadFloat(p[28], 0, out result.EarlySpeed) || !ReadFloat(p[29], 0, out result.LateSpeed) || result.EarlySpeed <= result.LateSpeed) return false;
            tuning = result;
            return true;
        }

        /// <summary>
        /// NaN fails both comparisons and infinity exceeds the default maximum, so neither is
        /// accepted.
        /// </summary>
        private static bool ReadFloat(string value, float min, out float result, float max = float.MaxValue)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result >= min && result <= max;
        }
    }
}
