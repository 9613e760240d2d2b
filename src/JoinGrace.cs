/*
 * Tracks one joiner's deadline on the caller's clock and decides when to send numbered warning
 * lines. The caller polls NeedsWarning, sends WarningLine and then calls MarkLineSent.
 * SetHoleFinishHold freezes the clock while lines remain, and on release pushes the deadline back
 * by the time spent paused.
 */
using System;

namespace SourceGolf
{
    // Countdown before a joining player is disconnected, with warning lines
    // and a pause while a hole finish holds it.
    internal sealed class JoinGrace
    {
        internal const int DefaultDisconnectSeconds = 60;

        private double deadline;
        private double? pausedAt;
        private readonly double warnAfter;
        private readonly string[] warningLines;

        internal JoinGrace(double now, int disconnectSeconds, string[] warningLines)
        {
            this.warningLines = warningLines;
            deadline = now + disconnectSeconds;
            // Warnings start five seconds in, or at once when the countdown is five seconds or
            // less.
            warnAfter = disconnectSeconds > 5 ? now + 5d : now;
        }

        internal int NextLine { get; private set; }

        /// <summary>
        /// Indexes the array directly, so callers must check NextLine against its length first, as
        /// NeedsWarning does.
        /// </summary>
        internal string WarningLine => warningLines[NextLine];

        internal void MarkLineSent() => NextLine++;

        internal void SetHoleFinishHold(double now, bool hold)
        {
            // Once every line is sent, a hold no longer pauses, and a running pause is released.
            if (hold && NextLine < warningLines.Length)
            {
                // A hold that starts at or after the deadline does not pause, so an expired joiner
                // stays expired; repeated holds keep the first pause time.
                if (!pausedAt.HasValue && now < deadline) pausedAt = now;
            }
            else if (pausedAt.HasValue)
            {
                // Paused at 20 and released at 32, a deadline of 60 moves to 72.
                deadline += now - pausedAt.Value;
                pausedAt = null;
            }
        }

        internal bool NeedsWarning(double now) =>
            !pausedAt.HasValue && NextLine < warningLines.Length && now >= warnAfter && !Expired(now);

        internal int SecondsLeft(double now) =>
            (int)Math.Max(0d, Math.Ceiling(deadline - pausedAt.GetValueOrDefault(now)));

        internal bool Expired(double now) => pausedAt.GetValueOrDefault(now) >= deadline;
    }
}
