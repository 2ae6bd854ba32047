using System;
using System.Diagnostics;

namespace PelriZo.InSitu
{
    /// <summary>
    /// Central policy for URLs that are allowed to leave InSitu and open in the user's system browser.
    /// Only absolute http(s) addresses are externally meaningful; everything else (file, app-defined,
    /// javascript, data, ...) must stay inside the app.
    /// </summary>
    internal static class SystemBrowser
    {
        private const string AllowedExternalHost = "pelrizo.com";

        /// <summary>True for absolute http(s) addresses, the only schemes opened via the system browser.</summary>
        public static bool IsWebAddress(Uri uri)
        {
            return uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>Parses an absolute http(s) URL.</summary>
        public static bool TryParseWebAddress(string url, out Uri uri)
        {
            // Relative strings fail TryCreate, so false is returned even if the text looks like a
            // path.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && IsWebAddress(uri);
        }

        /// <summary>
        /// True when the URL is HTTPS and its host is pelrizo.com or one of its subdomains.
        /// This is intentionally stricter than the external-browser policy.
        /// </summary>
        public static bool TryParseAllowedAddress(string url, out Uri uri)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            // Only HTTPS passes here, so an http address on an allowed host still fails, though
            // IsWebAddress accepts it.
            return uri.Scheme == Uri.UriSchemeHttps && IsAllowedHost(uri.Host);
        }

        private static bool IsAllowedHost(string host)
        {
            host = (host ?? string.Empty).ToLowerInvariant();
            // A single trailing dot marks a fully qualified name; "pelrizo.com." is trimmed to
            // "pelrizo.com" before matching.
            if (host.EndsWith(".", StringComparison.Ordinal))
            {
                host = host.Substring(0, host.Length - 1);
            }

            return host == AllowedExternalHost || host.EndsWith("." + AllowedExternalHost, StringComparison.Ordinal);
        }

        /// <summary>Opens an absolute http(s) address in the system's default browser. Rejects other schemes.</summary>
        public static void Open(Uri uri)
        {
            // A null URI or any non-http(s) scheme throws before anything is started.
            if (!IsWebAddress(uri))
            {
                throw new ArgumentException("Only absolute http(s) addresses can be opened.", "uri");
            }

            // UseShellExecute hands the URL to the registered default browser; without it
            // Process.Start would try to run the string as a program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
