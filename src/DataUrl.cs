/*
 * Converts between data URLs and raw bytes. Decode accepts only base64 payloads and reports the
 * header's media type, DecodeImage also rejects an empty payload, and FromBytes builds the reverse
 * form used for capture results.
 */
using System;

namespace PelriZo.InSitu
{
    /// <summary>Parsing and building the data URLs that cross the bridge.</summary>
    internal static class DataUrl
    {
        private const string Prefix = "data:";
        private const string Base64Marker = ";base64";

        /// <returns>The decoded bytes; <paramref name="mediaType"/> is the part before ";base64".</returns>
        public static byte[] Decode(string dataUrl, out string mediaType)
        {
            if (string.IsNullOrEmpty(dataUrl) ||
                !dataUrl.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("Expected a data URL.");
            }

            int payloadSeparator = dataUrl.IndexOf(',');
            if (payloadSeparator < 0)
            {
                throw new FormatException("Malformed data URL: missing payload separator.");
            }

            // The header runs from after "data:" to the first comma, so
            // "data:image/png;base64,AAAA" gives "image/png;base64".
            string header = dataUrl.Substring(Prefix.Length, payloadSeparator - Prefix.Length);
            int base64Start = header.IndexOf(Base64Marker, StringComparison.OrdinalIgnoreCase);
            if (base64Start < 0)
            {
                throw new FormatException("Malformed data URL: only base64 payloads are supported.");
            }

            // Everything before ";base64" is kept, so parameters stay attached:
            // "text/plain;charset=x;base64" yields "text/plain;charset=x".
            mediaType = header.Substring(0, base64Start).Trim();
            // Convert.FromBase64String throws FormatException on bad base64, which is the same
            // exception type as the checks above.
            return Convert.FromBase64String(dataUrl.Substring(payloadSeparator + 1));
        }

        public static byte[] DecodeImage(string dataUrl, out string mediaType)
        {
            byte[] content = Decode(dataUrl, out mediaType);
            if (content.Length == 0)
            {
                throw new FormatException("Malformed data URL: empty payload.");
            }
            return content;
        }

        public static string FromBytes(string mediaType, byte[] content)
        {
            return Prefix + mediaType + ";base64," + Convert.ToBase64String(content);
        }
    }
}
