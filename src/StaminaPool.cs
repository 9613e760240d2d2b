/*
 * The stamina that pays for the air moves. Regular stamina is counted in segments, up to Capacity,
 * and refills one segment per recharge period on the caller's clock. It is stored as the time at
 * which it will be full, so reading it needs the clock and the current recharge seconds. Reward
 * stamina is a reserve kept apart that never recharges. A pause holds the regular stamina where it
 * is, and the paused time is not counted once it ends.
 */
using System;

namespace SourceGolf;

internal sealed class StaminaPool {
    /// <summary>
    /// Regular segments when full, so two air moves can follow each other.
    /// </summary>
    internal const int Capacity = 2;
    /// <summary>
    /// The reserve holds at most one segment, which is what a chip-in fills it to.
    /// </summary>
    internal const double ReserveCapacity = 1d;
    /// <summary>
    /// A knockout or a target dummy hit gives back one segment.
    /// </summary>
    internal const double KnockoutReward = 1d;

    /// <summary>
    /// Time at which the regular stamina is full; at or before the clock it is full already.
    /// </summary>
    private double fullAt = double.NegativeInfinity;
    /// <summary>
    /// Clock time the pause began, or null while recharging.
    /// </summary>
    private double? pausedAt;

    internal double Reserve { get; private set; }

    /// <summary>
    /// While paused the clock stands at the pause start, so nothing refills.
    /// </summary>
    private double Clock(double now) => pausedAt ?? now;

    /// <summary>
    /// Segments missing from full: with 3.25 s left to full and 6.5 s per segment, 0.5 is missing.
    /// </summary>
    private double Missing(double now, double rechargeSeconds) =>
        Math.Min(Capacity, Math.Max(0d, fullAt - Clock(now)) / rechargeSeconds);

    internal double Regular(double now, double rechargeSeconds) => Capacity - Missing(now, rechargeSeconds);

    /// <summary>
    /// Keeps the current amount and spreads what is missing over the new time per segment: 0.5
    /// missing with a new 4 s is full 2 s from now.
    /// </summary>
    internal void ChangeRecharge(double now, double oldSeconds, double newSeconds) {
        double missing = Missing(now, oldSeconds);
        fullAt = missing > 0d ? Clock(now) + missing * newSeconds : double.NegativeInfinity;
    }

    /// <summary>
    /// The reward refills regular stamina first; what a full pool cannot take goes to the reserve.
    /// With 1.6 regular, 0.4 refills it and 0.6 is kept in the reserve.
    /// </summary>
    internal void RewardKnockout(double now, double rechargeSeconds) {
        double missing = Missing(now, rechargeSeconds);
        double refill = Math.Min(KnockoutReward, missing);
        fullAt = missing - refill > 0d ? Clock(now) + (missing - refill) * rechargeSeconds : double.NegativeInfinity;
        Reserve = Math.Min(ReserveCapacity, Reserve + KnockoutReward - refill);
    }

    internal void FillReserve() => Reserve = ReserveCapacity;

    internal void ClearReserve() => Reserve = 0d;

    /// <summary>
    /// The cost is checked against regular and reserve together. Regular stamina pays first, so
    /// its recharge starts at once while the reserve is kept; the reserve pays what regular lacks.
    /// With 0.6 regular and 1 in reserve, a cost of 1 leaves 0 regular and 0.6 in reserve.
    /// </summary>
    internal bool TrySpend(double cost, double now, double rechargeSeconds) {
        double regular = Regular(now, rechargeSeconds);
        if (regular + Reserve < cost) return false;
        double fromRegular = Math.Min(cost, regular);
        fullAt = Math.Max(Clock(now), fullAt) + fromRegular * rechargeSeconds;
        Reserve = Math.Max(0d, Reserve - (cost - fromRegular));
        return true;
    }

    /// <summary>
    /// A new session starts full, with no reserve and no pause.
    /// </summary>
    internal void ResetSession() {
        fullAt = double.NegativeInfinity;
        pausedAt = null;
        Reserve = 0d;
    }

    /// <summary>
    /// Ending a pause moves the full time later by the paused span, so the recharge goes on from
    /// where it stood.
    /// </summary>
    internal void SetPaused(bool paused, double now) {
        if (paused == pausedAt.HasValue) return;
        if (paused) {
            pausedAt = now;
            return;
        }
        if (fullAt > pausedAt.Value) fullAt += Math.Max(0d, now - pausedAt.Value);
        pausedAt = null;
    }
}
