using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Timings of one agent turn, step by step, so a turn that is slower than it
    /// should have been names the step that cost the time instead of only the turn.
    /// </summary>
    internal sealed class AgentTurnProfile
    {
        /// <summary>
        /// Milliseconds. The limit is not read inside this class.
        /// </summary>
        public const long SlowTurnMs = 750;

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<KeyValuePair<string, long>> _steps = new List<KeyValuePair<string, long>>();
        private long _lastMark;

        public long ElapsedMs
        {
            get
            {
                return _clock.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Milliseconds since the turn began, without the steps named here.
        /// </summary>
        public long ElapsedExcluding(string step)
        {
            // The steps are matched by exact, case-sensitive name. Example: with 900 ms elapsed
            // and "tool" marked at 300 and 200, the result is 400.
            return ElapsedMs - _steps.Where(entry => entry.Key == step).Sum(entry => entry.Value);
        }

        public void Mark(string step)
        {
            long now = _clock.ElapsedMilliseconds;
            // Each entry holds the time since the previous mark, so a step named twice gets two
            // entries. ElapsedExcluding adds them up.
            _steps.Add(new KeyValuePair<string, long>(step, now - _lastMark));
            _lastMark = now;
        }

        public string Describe()
        {
            // The steps come out in the order they were marked, for example "load=12 model=640".
            // It is empty when nothing has been marked.
            return string.Join(" ", _steps.Select(step => $"{step.Key}={step.Value}"));
        }
    }
}
