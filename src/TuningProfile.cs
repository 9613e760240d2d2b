/*
 * Builds a MovementTuning from a BepInEx config file. Each setting is bound under its section and
 * key, with the current tuning value as its default. Floats pass through a local Bind helper that
 * range-checks the value read. On failure it reports through the warn callback and keeps the
 * default. Binding order matters, because slide entry speed must be read before the exit speed it
 * bounds. Paired settings, such as the dive thresholds and the dash-jump timings, are checked
 * together after both are read and reset as a group.
 */
using BepInEx.Configuration;
using System;

namespace SourceGolf {
    internal static class TuningProfile {
        /// <summary>
        /// Each call creates a fresh MovementTuning, so every value starts from that type's own
        /// defaults. warn is called once for each rejected float or invalid pair.
        /// </summary>
        internal static MovementTuning Load(ConfigFile config, Action<string> warn) {
            MovementTuning tuning = new MovementTuning();
            tuning.SlideEntry = Bind("Slide", "EntrySpeed", tuning.SlideEntry, 0.1f, "Flat-ground entry speed in m/s.");
            // ExitSpeed is bounded above by the entry speed, so its default is lowered first.
            // Otherwise a rejected exit value could fall back to a default that breaks the same
            // bound. Example: with EntrySpeed set to 2 and a default exit above 2, the fallback
            // becomes 2.
            tuning.SlideExit = Math.Min(tuning.SlideExit, tuning.SlideEntry);
            tuning.SlideExit = Bind("Slide", "ExitSpeed", tuning.SlideExit, 0, "Speed in m/s at which a flat slide settles into crouch.", tuning.SlideEntry);
            tuning.SlideEarlyDrag = Bind("Slide", "InitialFriction", tuning.SlideEarlyDrag, 0, "Scales protected slide braking after a landing or downhill run. Default 0.4.");
            tuning.SlideLateDrag = Bind("Slide", "LateFriction", tuning.SlideLateDrag, 0, "Scales ordinary slide braking on the ground. Default 1.6.");
            tuning.SlideTurn = Bind("Slide", "TurnDegreesPerSecond", tuning.SlideTurn, 0, "Maximum turn rate during a slide. Sharp changes of direction bleed momentum.");
            tuning.Acceleration = Bind("Air", "AirAcceleration", tuning.Acceleration, 0, "Air acceleration multiplier per second.");
            tuning.DirectionalCap = Bind("Air", "AirDirectionalCap", tuning.DirectionalCap, 0, "Velocity cap along the input direction, in m/s.");
            tuning.AllowForwardOnlyAssist = config.Bind<bool>("Air", "AllowForwardOnlyAssist", true, "Allow forward-only camera-turn assistance. Forward plus a side still works in Assisted mode.").Value;
            tuning.RechargeSeconds = Bind("Stamina", "StaminaSecondsPerSegment", tuning.RechargeSeconds, 0.001f, "Seconds to recharge one stamina segment.");
            tuning.PreserveDashSpeed = config.Bind<bool>("Dash", "PreserveDashSpeed", true, "Carry higher incoming horizontal speed into the chosen regular dash direction.").Value;
            tuning.DashJumpBoostPercent = Bind("Dash", "DashJumpBoostPercent", tuning.DashJumpBoostPercent, 0, "Percentage of the speed-scaled horizontal bonus on regular and cart dive jumps. 100 uses normal tuning. Zero disables the bonus.");
            // Binding the key first gives Remove its definition, and afterwards that key is no
            // longer among this config's entries.
            config.Remove(config.Bind<string>("Dash", "TuneOnFootDive", "", (ConfigDescription)null).Definition);
            tuning.DiveLaunch = Bind("Dash", "DiveLaunchSpeed", tuning.DiveLaunch, 0.1f, "Ordinary horizontal launch speed in m/s before momentum carry.");
            tuning.DiveDecay = Bind("Dash", "DiveExtraDecay", tuning.DiveDecay, 0, "Extra horizontal exponential decay rate per second during an ordinary dive.");
            tuning.EarlyExit = Bind("Dash", "DiveEarlyExitSpeed", tuning.EarlyExit, 0, "Early jump horizontal target in m/s at 100% boost.");
            tuning.LateExit = Bind("Dash", "DiveLateExitSpeed", tuning.LateExit, 0, "Late jump horizontal target in m/s at 100% boost.");
            tuning.EarlySpeed = Bind("Dash", "DiveEarlyThreshold", tuning.EarlySpeed, 0, "At or above this horizontal speed in m/s, use the early exit target.");
            tuning.LateSpeed = Bind("Dash", "DiveLateThreshold", tuning.LateSpeed, 0, "At or below this horizontal speed in m/s, use the late exit target.");
            // The early threshold must be strictly above the late one, and the early target must
            // be no lower than the late one. Example: thresholds of 6 and 6 fail. All four values
            // are reset together, so a valid half is never mixed with a default half.
            if (tuning.LateSpeed >= tuning.EarlySpeed || tuning.LateExit > tuning.EarlyExit) {
                warn("Invalid dive jump target or threshold pair. Using default exit speeds and thresholds.");
                MovementTuning defaults = new MovementTuning();
                tuning.EarlySpeed = defaults.EarlySpeed;
                tuning.LateSpeed = defaults.LateSpeed;
                tuning.EarlyExit = defaults.EarlyExit;
                tuning.LateExit = defaults.LateExit;
            }
            tuning.DoubleJumpLiftMultiplier = Bind("DoubleJump", "LiftMultiplier", tuning.DoubleJumpLiftMultiplier, 0, "Base double-jump lift as a multiple of this form's normal jump speed.");
            // The upper limit of 1 keeps the carry fraction within 0 to 1. Out-of-range values
            // fall back to the default.
            tuning.DoubleJumpUpwardCarry = Bind("DoubleJump", "UpwardCarryFraction", tuning.DoubleJumpUpwardCarry, 0, "Fraction of rising speed added to double-jump lift (0 to 1). Added carry caps at half a normal jump speed.", 1);
            tuning.RocketEscapeSpeedRetention = Bind("RocketDriver", "EscapeSpeedRetention", tuning.RocketEscapeSpeedRetention, 0, "Fraction of horizontal speed kept when jumping out of your own missed swing (0 to 1).", 1);
            tuning.RifleEscapeSpeedRetention = Bind("HuntersRifle", "EscapeSpeedRetention", tuning.RifleEscapeSpeedRetention, 0, "Fraction of horizontal speed kept when jumping out of rifle recoil (0 to 1).", 1);
            tuning.RocketMaxJumpCancelSpeed = Bind("RocketDriver", "MaxJumpCancelSpeed", tuning.RocketMaxJumpCancelSpeed, 0, "Maximum horizontal speed in m/s immediately after a jump cancel, applied after speed retention. Zero removes horizontal carry.");
            tuning.RifleMaxJumpCancelSpeed = Bind("HuntersRifle", "MaxJumpCancelSpeed", tuning.RifleMaxJumpCancelSpeed, 0, "Maximum horizontal speed in m/s immediately after a jump cancel, applied after speed retention. Zero removes horizontal carry.");
            // Turn rates are capped at 720 degrees per second and steering percentages at 100. A
            // value outside these limits keeps the default.
            tuning.DashTurn = Bind("Dash", "TurnDegreesPerSecond", tuning.DashTurn, 0, "Maximum turn rate from horizontal mouse or look-stick input in degrees per second. Zero disables steering.", 720);
            tuning.RifleTurn = Bind("HuntersRifle", "TurnDegreesPerSecond", tuning.RifleTurn, 0, "Maximum airborne steering in degrees per second at full movement input. Zero disables added steering.", 720);
            tuning.RocketTurn = Bind("RocketDriver", "TurnDegreesPerSecond", tuning.RocketTurn, 0, "Maximum turn rate from horizontal mouse or look-stick input in degrees per second. Zero disables steering.", 720);
            tuning.DashLookPercent = Bind("Dash", "MouseSteeringPercent", tuning.DashLookPercent, 0, "Percentage of horizontal mouse or look-stick rotation applied to travel before the turn rate cap (0 to 100).", 100);
            tuning.RocketLookPercent = Bind("RocketDriver", "MouseSteeringPercent", tuning.RocketLookPercent, 0, "Percentage of horizontal mouse or look-stick rotation applied to travel before the turn rate cap (0 to 100).", 100);
            // The timing values are ints and bypass the float helper, so they are range-checked as
            // a pair below.
            tuning.OpenMs = config.Bind<int>("Dash", "DashJumpOpenMs", 0, "Milliseconds after starting a regular dash before Jump is eligible.").Value;
            tuning.CloseMs = config.Bind<int>("Dash", "DashJumpCloseMs", 0, "Last eligible millisecond after dash start. Zero allows jumping until touchdown.").Value;
            // Negative values fail, and so does a nonzero close that is earlier than the open; a
            // zero close passes whenever neither value is negative. Example: open 200 and close
            // 150 fails and both reset to 0, while open 200 and close 0 is kept.
            if (tuning.OpenMs < 0 || tuning.CloseMs < 0 || (tuning.CloseMs > 0 && tuning.CloseMs < tuning.OpenMs)) {
                warn("Invalid dash-jump timing pair. Using the whole airborne dive.");
                tuning.OpenMs = tuning.CloseMs = 0;
            }
            return tuning;

            // Local helper that captures config and warn. The negated test also rejects NaN, since
            // every comparison with NaN is false. max defaults to float.MaxValue, which leaves
            // only a lower bound. The fallback is the value in effect before binding, which for
            // ExitSpeed is the clamped one.
            float Bind(string section, string key, float fallback, float min, string description, float max = float.MaxValue) {
                float value = config.Bind<float>(section, key, fallback, description).Value;
                if (!(value >= min && value <= max)) {
                    warn("Invalid " + key + ". Using " + fallback + ".");
                    return fallback;
                }
                return value;
            }
        }
    }
}
