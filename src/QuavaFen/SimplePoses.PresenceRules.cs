/*
 * Tracks how long the session has been ready, decides when a one-time notice about a specific user
 * is due, and checks the format of a version string.
 */
namespace QuavaFen
{
    internal sealed class PresenceRules
    {
        private double _readySince = double.NaN;
        public bool DeveloperShown { get; private set; }
        public void Loading() { _readySince = double.NaN; }
        public void Ready(double now) { if (double.IsNaN(_readySince)) _readySince = now; }
        public bool DeveloperDue(double now, bool present, bool isDeveloper)
        { return !DeveloperShown && !isDeveloper && present && !double.IsNaN(_readySince) && now - _readySince >= 10; }
        public void MarkDeveloperShown() { DeveloperShown = true; }
        public static bool IsDeveloper(string username) { return string.Equals(username?.Trim(), "PoseMaker", System.StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// "1|2.0" passes, while "2|2.0" and "1|abc" fail.
        /// </summary>
        public static bool Compatible(string value)
        { return value != null && value.StartsWith("1|", System.StringComparison.Ordinal) && System.Version.TryParse(value[2..], out _); }
    }
}
