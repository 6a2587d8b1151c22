using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace RavenDesktop {
    /// <summary>
    /// The rules every command from the page passes before anything is injected.
    /// </summary>
    internal static class Policy {
        private static readonly string[] Actions = { "move", "click", "scroll", "key" };
        // Names that SendKeys knows. WIN and other system keys are deliberately absent.
        private static readonly string[] Keys = { "ENTER", "TAB", "ESC", "BACKSPACE", "DELETE", "UP", "DOWN", "LEFT", "RIGHT", "HOME", "END", "PGUP", "PGDN" };
        /// <summary>
        /// x and y are fractions of the primary screen, amount is whole wheel notches. JavaScriptSerializer
        /// hands numbers over as int or decimal; any other type, or a missing field, fails.
        /// </summary>
        public static bool Valid(Dictionary<string, object> p) {
            object action, x, y, amount, key;
            if (!p.TryGetValue("action", out action) || !Actions.Contains(action as string) || !p.TryGetValue("x", out x) || !p.TryGetValue("y", out y) || !p.TryGetValue("amount", out amount)) return false;
            if (!Number(x) || !Number(y) || !Number(amount)) return false;
            double left = Convert.ToDouble(x), top = Convert.ToDouble(y), notches = Convert.ToDouble(amount);
            if (!(left >= 0 && left <= 1 && top >= 0 && top <= 1 && notches >= -10 && notches <= 10 && notches == Math.Floor(notches))) return false;
            return (string)action != "key" || p.TryGetValue("key", out key) && key is string && (Regex.IsMatch((string)key, "^[A-Z0-9]$") || Keys.Contains((string)key));
        }
        private static bool Number(object value) { return value is int || value is long || value is decimal || value is double; }
        /// <summary>
        /// A Stopwatch stamp is fresh when it is not in the future and less than 2 seconds old.
        /// </summary>
        public static bool Fresh(long now, long stamp) { return Within(now, stamp, 2); }
        public static bool TextValid(string text) { return text != null && text.Length >= 1 && text.Length <= 80 && text.IndexOfAny(new[] { '\r', '\n' }) < 0; }
        /// <summary>
        /// The consent lease: the token presented must be the one held, used less than 61 seconds ago.
        /// </summary>
        public static bool Refreshable(long now, long stamp, string held, string presented) { return held != null && held == presented && Within(now, stamp, 61); }
        private static bool Within(long now, long stamp, long seconds) { return stamp <= now && now - stamp < seconds * Stopwatch.Frequency; }
    }
}
