/*
 * Enforces one total deadline across the phases of a chunk reset. Each phase asks Limit for its
 * timeout and gets the smaller of its own maximum and the time left. Once the total is used up,
 * every call throws TimeoutException. The clock defaults to a Stopwatch started in the constructor
 * but can be supplied.
 */
using System;
using System.Diagnostics;

namespace CylaLix.Agent
{
    internal sealed class ChunkResetBudget
    {
        private readonly TimeSpan maximum;
        private readonly Func<TimeSpan> elapsed;

        internal ChunkResetBudget(TimeSpan maximum, Func<TimeSpan> elapsed = null)
        {
            if (maximum <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximum));
            this.maximum = maximum;
            if (elapsed != null) { this.elapsed = elapsed; return; }
            var clock = Stopwatch.StartNew();
            this.elapsed = () => clock.Elapsed;
        }

        internal TimeSpan Limit(TimeSpan phaseMaximum)
        {
            TimeSpan remaining = maximum - elapsed();
            if (remaining <= TimeSpan.Zero)
                throw new TimeoutException(
                    "The chunk reset reached its total maintenance safety deadline. No further reset work will start; inspect the safety backup and server log before retrying.");
            return remaining < phaseMaximum ? remaining : phaseMaximum;
        }

        internal int LimitSeconds(int phaseMaximum)
        {
            // Rounds up and never returns less than 1: with 2.3 s left and a 10 s phase maximum,
            // it returns 3.
            return Math.Max(1, (int)Math.Ceiling(Limit(TimeSpan.FromSeconds(phaseMaximum)).TotalSeconds));
        }

        internal void ThrowIfExpired() { Limit(maximum); }
    }
}
