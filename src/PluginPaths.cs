/*
 * Derives locations from where the plugin assembly was loaded: its full path, folder and file
 * name, the folder to load the WebView2 loader from, and a per-user folder for the browser's data.
 */
using System;
using System.IO;
using System.Reflection;

namespace PelriZo.InSitu
{
    internal static class PluginPaths
    {
        private const string LoaderFileName = "WebView2Loader.dll";
        public static string AssemblyPath
        {
            // CodeBase is a file URI, and Uri.LocalPath turns it into an ordinary Windows path.
            get { return new Uri(typeof(PluginPaths).Assembly.CodeBase).LocalPath; }
        }

        public static string Directory
        {
            get { return Path.GetDirectoryName(AssemblyPath); }
        }

        public static string AssemblyFileName
        {
            get { return Path.GetFileName(AssemblyPath); }
        }

        /// <summary>
        /// The loader's architecture folder under runtimes when it holds the loader,
        /// otherwise the plugin's own folder.
        /// </summary>
        public static string WebView2LoaderDirectory
        {
            get
            {
                string packageDirectory = Directory;
                string directory = Path.Combine(packageDirectory, "runtimes", ArchitectureFolder, "native");
                // For a 64-bit x64 process this first checks
                // runtimes\win-x64\native\WebView2Loader.dll. If that file is absent, it falls
                // back to the plugin folder itself.
                return File.Exists(Path.Combine(directory, LoaderFileName)) ? directory : packageDirectory;
            }
        }

        private static string ArchitectureFolder
        {
            get
            {
                // A 4-byte pointer means a 32-bit process, which needs the x86 loader whatever the
                // machine is. Otherwise PROCESSOR_ARCHITECTURE tells ARM64 apart from x64.
                if (IntPtr.Size == 4)
                {
                    return "win-x86";
                }
                return string.Equals(
                    Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"),
                    "ARM64",
                    StringComparison.OrdinalIgnoreCase)
                    ? "win-arm64"
                    : "win-x64";
            }
        }

        public static string UserDataFolder
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "PelriZo", "InSitu");
            }
        }
    }
}
