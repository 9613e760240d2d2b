/*
 * Builds a MovementTuning from BepInEx config entries, using a fresh MovementTuning's values as
 * defaults and as the fallback for each checked float. A value out of range is reported through
 * the warn callback and replaced by the default for this load only, while the stored config value
 * stays as it is. The slide turn rate has an upgrade path for one old value, and the dash-jump
 * timings are checked as a pair.
 */
using System;
using BepInEx.Configuration;

namespace SourceGolf;

internal static class TuningProfile {
    internal static MovementTuning Load(ConfigFile config, Action<string> warn, bool upgradeSlideTurn) {
        var tuning = new MovementTuning();

        // Binds one float entry and accepts it only within [min, max]; NaN fails both comparisons
        // and is rejected as well.
        float Setting(string section, string key, float fallback, float min, string description,
            float max = float.MaxValue) {
            var value = config.Bind(section, key, fallback, description).Value;
            if (value >= min && value <= max) return value;
            warn($"Invalid {key}. Using {fallback}.");
            return fallback;
        }

        tuning.SlideEntry = Setting("Slide", "EntrySpeed", tuning.SlideEntry,
            0.100f, "Flat-ground entry speed in m/s.");
        // The exit default is capped at the entry default, and the upper bound is the loaded entry
        // speed. Example: with EntrySpeed 3 and ExitSpeed 5, the check fails and the capped
        // default is used.
        tuning.SlideExit = Setting("Slide", "ExitSpeed",
            Math.Min(tuning.SlideExit, tuning.SlideEntry), 0f,
            "Speed in m/s at which a flat slide settles into crouch.", tuning.SlideEntry);
        tuning.SlideEarlyDrag = Setting("Slide", "InitialFriction", tuning.SlideEarlyDrag,
            0f, "Initial slide friction per second.");
        tuning.SlideLateDrag = Setting("Slide", "LateFriction", tuning.SlideLateDrag, 0f,
            "Friction per second after the initial glide.");
        // Bound directly rather than through Setting so that, when upgradeSlideTurn is set, a
        // stored value of exactly 45 can be replaced with the current default and written back
        // through Value.
        var turn = config.Bind("Slide", "TurnDegreesPerSecond", tuning.SlideTurn,
            "Maximum turn rate during a slide. Sharp changes of direction bleed momentum.");
        // Upgrade only the old default.
        if (upgradeSlideTurn && turn.Value == 45f) turn.Value = tuning.SlideTurn;
        // The range test rejects negatives, NaN and positive infinity, keeping the built-in
        // SlideTurn when it fails.
        if (turn.Value is >= 0f and <= float.MaxValue) tuning.SlideTurn = turn.Value;
        else warn($"Invalid TurnDegreesPerSecond. Using {tuning.SlideTurn}.");
        tuning.Acceleration = Setting("Air", "AirAcceleration", tuning.Acceleration, 0f,
            "Air acceleration multiplier per second.");
        tuning.DirectionalCap = Setting("Air", "AirDirectionalCap", tuning.DirectionalCap, 0f,
            "Velocity cap along the input direction, in m/s.");
        // Boolean entries need no range check and are used as read.
        tuning.AllowForwardOnlyAssist = config.Bind("Air", "AllowForwardOnlyAssist", true,
            "Allow forward-only camera-turn assistance. Forward plus a side still works in Assisted mode.").Value;
        tuning.RechargeSeconds = Setting("Stamina", "StaminaSecondsPerSegment",
            tuning.RechargeSeconds, 0.001f, "Seconds to recharge one stamina segment.");
        tuning.PreserveDashSpeed = config.Bind("Dash", "PreserveDashSpeed", true,
            "Carry higher incoming horizontal speed into the chosen regular dash direction.").Value;
        tuning.JumpBoost = Setting("Dash", "DashJumpBoost", tuning.JumpBoost, 0f,
            "Extra horizontal speed on a successful dash-jump, in m/s.");
        tuning.DoubleJumpLiftMultiplier = Setting("DoubleJump", "LiftMultiplier", tuning.DoubleJumpLiftMultiplier, 0f,
            "Base double-jump lift as a multiple of this form's normal jump speed.");
        tuning.DoubleJumpUpwardCarry = Setting("DoubleJump", "UpwardCarryFraction", tuning.DoubleJumpUpwardCarry, 0f,
            "Fraction of rising speed added to double-jump lift (0 to 1). Added carry caps at half a normal jump speed.", 1f);
        tuning.RocketEscapeSpeedRetention = Setting("RocketDriver", "EscapeSpeedRetention", tuning.RocketEscapeSpeedRetention, 0f,
            "Fraction of horizontal speed kept when jumping out of your own missed swing (0 to 1).", 1f);
        tuning.RifleEscapeSpeedRetention = Setting("HuntersRifle", "EscapeSpeedRetention", tuning.RifleEscapeSpeedRetention, 0f,
            "Fraction of horizontal speed kept when jumping out of rifle recoil (0 to 1).", 1f);
        // The turn rates and steering percentages also have upper bounds: 720 degrees per second
        // and 100 percent.
        tuning.DashTurn = Setting("Dash", "TurnDegreesPerSecond", tuning.DashTurn, 0f,
            "Maximum turn rate from horizontal mouse or look-stick input in degrees per second. Zero disables steering.", 720f);
        tuning.RifleTurn = Setting("HuntersRifle", "TurnDegreesPerSecond", tuning.RifleTurn, 0f,
            "Maximum airborne steering in degrees per second at full movement input. Zero disables added steering.", 720f);
        tuning.RocketTurn = Setting("RocketDriver", "TurnDegreesPerSecond", tuning.RocketTurn, 0f,
            "Maximum turn rate from horizontal mouse or look-stick input in degrees per second. Zero disables steering.", 720f);
        tuning.DashLookPercent = Setting("Dash", "MouseSteeringPercent", tuning.DashLookPercent, 0f,
            "Percentage of horizontal mouse or look-stick rotation applied to travel before the turn rate cap (0 to 100).", 100f);
        tuning.RocketLookPercent = Setting("RocketDriver", "MouseSteeringPercent", tuning.RocketLookPercent, 0f,
            "Percentage of horizontal mouse or look-stick rotation applied to travel before the turn rate cap (0 to 100).", 100f);
        // Integer entries bypass Setting and are checked together below.
        tuning.OpenMs = config.Bind("Dash", "DashJumpOpenMs", 0,
            "Milliseconds after starting a regular dash before Jump is eligible.").Value;
        tuning.CloseMs = config.Bind("Dash", "DashJumpCloseMs", 0,
            "Last eligible millisecond after dash start. Zero allows jumping until touchdown.").Value;
        // Both fall back to 0 if either is negative or if a nonzero close comes before the open.
        // Example: open 100 with close 50 is rejected, while open 100 with close 0 is kept, since
        // a close of 0 is exempt.
        if (tuning.OpenMs < 0 || tuning.CloseMs < 0 || (tuning.CloseMs > 0 && tuning.CloseMs < tuning.OpenMs)) {
            warn("Invalid dash-jump timing pair. Using the whole airborne dive.");
            tuning.OpenMs = tuning.CloseMs = 0;
        }
        return tuning;
    }
}
