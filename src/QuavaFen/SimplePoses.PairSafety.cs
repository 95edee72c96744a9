/*
 * Runs callbacks so that an exception is reported once per context instead of escaping. A
 * suppression check that throws lets the original behaviour run.
 */
namespace QuavaFen
{
    internal static class PairSafety
    {
        internal static void Run(string context, System.Action action, System.Action<string> report)
        {
            try { action(); }
            catch (System.Exception ex) { Report(context, ex, report); }
        }

        internal static bool AllowOriginal(System.Func<bool> suppress, System.Action<string> report)
        {
            try { return !suppress(); }
            catch (System.Exception ex) { Report("seat trigger", ex, report); return true; }
        }

        private static readonly System.Collections.Generic.HashSet<string> Reported = new();

        private static void Report(string context, System.Exception ex, System.Action<string> report)
        {
            try
            {
                // Add returns false for a context already seen, so each context is reported at
                // most once. Any failure inside the report callback is swallowed.
                lock (Reported) { if (!Reported.Add(context)) return; }
                report?.Invoke("SimplePoses " + context + ": " + ex);
            }
            catch { }
        }
    }
}
