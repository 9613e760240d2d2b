namespace SourceGolf;

/// <summary>
/// Grace for a joining player: a warning is due five seconds after it was first seen, and the grace
/// expires twenty seconds after the warning.
/// </summary>
sealed class JoinGrace {
    /// <summary>
    /// Seconds of grace left after the warning.
    /// </summary>
    internal const int WarningSeconds = 20;

    private readonly double firstSeen;
    private double? warnedAt;

    internal JoinGrace(double now) { firstSeen = now; }

    internal bool NeedsWarning(double now) { return !warnedAt.HasValue && now - firstSeen >= 5; }
    /// <summary>
    /// Repeated calls keep the time of the first warning.
    /// </summary>
    internal void MarkWarned(double now) { warnedAt = warnedAt ?? now; }
    /// <summary>
    /// Without a warning the grace never expires.
    /// </summary>
    internal bool Expired(double now) { return warnedAt.HasValue && now - warnedAt.Value >= WarningSeconds; }
}
