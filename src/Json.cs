using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace PelriZo.InSitu
{
    /// <summary>
    /// JSON for the bridge, backed by <see cref="JavaScriptSerializer"/>.
    /// </summary>
    internal static class Json
    {
        private static readonly JavaScriptSerializer Serializer = CreateSerializer();

        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>The bridge's canonical JSON encoder for interpolation into JavaScript.</summary>
        public static string Serialize(object value)
        {
            // Every value interpolated into a script goes through here, so quotes and the two line
            // terminators cannot break the script.
            return EscapeJavaScriptLineTerminators(Serializer.Serialize(value));
        }

        /// <returns>Null when the text is not a JSON object.</returns>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                // A JSON array or scalar returns null through the cast, just like invalid JSON.
                return Serializer.DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// JavaScriptSerializer does not escape JavaScript-only line terminators. They are
        /// valid in JSON strings, but they break when the encoded value is embedded later in
        /// a script string.
        /// </summary>
        private static string EscapeJavaScriptLineTerminators(string json)
        {
            const char LineSeparator = '\u2028';
            const char ParagraphSeparator = '\u2029';
            // Fast path: most payloads contain neither character and are returned unchanged.
            if (json.IndexOf(LineSeparator) < 0 && json.IndexOf(ParagraphSeparator) < 0)
            {
                return json;
            }

            StringBuilder escaped = new StringBuilder(json.Length + 10);
            foreach (char character in json)
            {
                if (character == LineSeparator || character == ParagraphSeparator)
                {
                    escaped.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "\\u{0:X4}",
                        (int)character);
                }
                else
                {
                    escaped.Append(character);
                }
            }
            return escaped.ToString();
        }
    }
}
