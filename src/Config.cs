/*
 * Builds the address the window navigates to by tagging the base address with this host's
 * identifier and a three-part version read from the plugin assembly.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace PelriZo.InSitu
{
    internal static class Config
    {
        public const string PRODUCTION_URL = "https://app.imagestudio.example/embed";
        public const string DEV_URL = "http://app.imagestudio.example:84/embed";

        /// <summary>Identifies this host application to the server.</summary>
        public const string HOST = "insitu";

        public const bool DEV_MODE = false;

        public static string Version
        {
            get
            {
                Version assemblyVersion = typeof(Config).Assembly.GetName().Version;
                return assemblyVersion == null
                    ? "0.0.0"
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}.{1}.{2}",
                        assemblyVersion.Major,
                        assemblyVersion.Minor,
                        assemblyVersion.Build);
            }
        }

        public static string EmbedUrl
        {
            get
            {
                // Uses "&" if the base address already has a query string and "?" otherwise. Both
                // values are escaped so their characters cannot break the query.
                string separator = PRODUCTION_URL.IndexOf('?') < 0 ? "?" : "&";
                return PRODUCTION_URL
                    + separator + "host=" + Uri.EscapeDataString(HOST)
                    + "&v=" + Uri.EscapeDataString(Version);
            }
        }
    }
}
