using System.Diagnostics;

namespace SeldaLix
{
    /// <summary>
    /// Measures the time from its creation to End() and logs it.
    /// </summary>
    public class DelayCounter
    {
        readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public DelayCounter(string name, string description)
        {
        }

        /// <summary>
        /// Logs the delay when it is at least minimumMs, as a warning when it is over warningMs.
        /// </summary>
        public void End(string id, string what, Log log, int minimumMs, int warningMs)
        {
            long elapsedMs = stopwatch.ElapsedMilliseconds;
            if (elapsedMs > warningMs)
            {
                log.WriteWarning("delay", id, "{0} took {1} ms", what, elapsedMs);
            }
            else if (elapsedMs >= minimumMs)
            {
                log.Write("delay", id, "{0} took {1} ms", what, elapsedMs);
            }
        }
    }
}
