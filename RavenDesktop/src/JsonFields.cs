using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RavenDesktop {
    internal static class JsonFields {
        /// <summary>
        /// The length limit is raised so that a base64 screen frame fits in one message.
        /// </summary>
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static string GetString(Dictionary<string, object> values, string key) {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? System.Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }
    }
    /// <summary>
    /// A one-field JSON object, such as {"error": "…"}.
    /// </summary>
    internal sealed class Pair<TKey, TValue> : Dictionary<TKey, TValue> {
        public Pair(TKey key, TValue value) { Add(key, value); }
    }
}
