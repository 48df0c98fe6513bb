/*
 * Times the steps of one operation: Mark records the milliseconds since the previous Mark or
 * construction and logs slow steps, and End logs the total along with every recorded phase.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FENVALIN.Lib
{
    public sealed class PhaseTimer
    {
        public const long SlowStepMs = 250;

        private readonly string __scope;
        private readonly Stopwatch __total = Stopwatch.StartNew();
        private readonly Stopwatch __phase = Stopwatch.StartNew();
        private readonly List<KeyValuePair<string, long>> __phases = new List<KeyValuePair<string, long>>();

        public PhaseTimer(string scope) { __scope = scope; }

        /// <summary>
        /// Stores a duration measured elsewhere; the phase stopwatch keeps running, so the next
        /// Mark also counts this time.
        /// </summary>
        public void Add(string phase, long elapsedMs) { __phases.Add(new KeyValuePair<string, long>(phase, elapsedMs)); }

        public void Mark(string phase)
        {
            long elapsed = __phase.ElapsedMilliseconds;
            __phases.Add(new KeyValuePair<string, long>(phase, elapsed));
            if (elapsed >= SlowStepMs)
                DebugAQDLogging.Instance.Log($"{__scope}: slow step {phase} took {elapsed} ms");
            // Restarting here makes each Mark measure only its own step.
            __phase.Restart();
        }

        public void End()
        {
            DebugAQDLogging.Instance.Log($"{__scope}: total {__total.ElapsedMilliseconds} ms ({string.Join(", ", __phases.Select(p => $"{p.Key} {p.Value}"))})");
        }
    }
}
