/*
 * Tests static helpers that touch no Appli state, so this class needs no shared collection.
 */
using System;
using Xunit;

namespace PelriZo.InSitu.Tests
{
    /// <summary>The rules behind save as (job 7), open external (job 8) and the bridge's JSON (job 10).</summary>
    public class RuleTests
    {
        [Fact]
        public void ADataUrlDecodesToItsBytesAndMediaType()
        {
            string mediaType;
            // The base64 text AQID holds the three bytes 1, 2 and 3.
            Assert.Equal(new byte[] { 1, 2, 3 }, DataUrl.DecodeImage("data:image/webp;base64,AQID", out mediaType));
            Assert.Equal("image/webp", mediaType);
        }

        /// <summary>
        /// The three cases refused are an empty payload, a missing data: prefix and a missing
        /// ;base64 marker.
        /// </summary>
        [Theory]
        [InlineData("data:image/png;base64,")]
        [InlineData("image/png;base64,AQID")]
        [InlineData("data:image/png,AQID")]
        public void AnEmptyOrMalformedDataUrlIsRefused(string dataUrl)
        {
            string mediaType;
            Assert.Throws<FormatException>(() => DataUrl.DecodeImage(dataUrl, out mediaType));
        }

        /// <summary>
        /// Path separators keep only the last segment, a NUL becomes a dash and blank input takes
        /// the default name. A matching extension in any letter case is not added again.
        /// </summary>
        [Theory]
        [InlineData("a/b\\c.png", ".png", "c.png")]
        [InlineData("re\0nder", ".jpg", "re-nder.jpg")]
        [InlineData(" ", ".jpg", "pelrizo.jpg")]
        [InlineData("Render.PNG", ".png", "Render.PNG")]
        public void TheSuggestedNameBecomesASafeFileName(string suggestedName, string extension, string fileName)
        {
            Assert.Equal(fileName, NativeBridge.BuildFileName(suggestedName, extension));
        }

        /// <summary>
        /// Only https on the allowed domain or its subdomains passes. A trailing dot is accepted,
        /// but a longer name that merely ends in the domain is not.
        /// </summary>
        [Theory]
        [InlineData("https://pelrizo.com/pricing", true)]
        [InlineData("https://help.pelrizo.com/", true)]
        [InlineData("https://pelrizo.com./", true)]
        [InlineData("http://pelrizo.com/", false)]
        [InlineData("https://example.com/", false)]
        [InlineData("https://evilpelrizo.com/", false)]
        public void OnlyHttpsPelrizoAddressesMayOpen(string url, bool allowed)
        {
            Uri uri;
            Assert.Equal(allowed, SystemBrowser.TryParseAllowedAddress(url, out uri));
        }

        [Fact]
        public void SerializedJsonEscapesTheJavaScriptLineTerminators()
        {
            // U+2028 and U+2029 are legal in JSON but end lines in older JavaScript, so they are
            // written as escapes.
            Assert.Equal("\"a\\u2028b\\u2029\"", Json.Serialize("a\u2028b\u2029"));
        }

        [Theory]
        [InlineData("[1]")]
        [InlineData("{\"id\":}")]
        public void OnlyAJsonObjectParses(string json)
        {
            // An array or a broken object gives null instead of an exception.
            Assert.Null(Json.ParseObject(json));
        }
    }
}
