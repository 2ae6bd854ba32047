/*
 * Hooks the AppDomain's AssemblyResolve event so that a dependency the runtime cannot find is
 * looked for by simple name as a DLL beside the plugin's own file. Install and Uninstall share one
 * lock and flag, so repeated calls neither attach the handler twice nor detach it when it is
 * absent.
 */
using System;
using System.IO;
using System.Reflection;

namespace PelriZo.InSitu
{
    /// <summary>
    /// Lets the plugin load its dependencies from the folder its own DLL sits in.
    /// </summary>
    internal static class AssemblyResolver
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Guarded by Gate, and true while Resolve is attached to the current AppDomain.
        /// </summary>
        private static bool _installed;

        public static void Install()
        {
            lock (Gate)
            {
                if (_installed)
                {
                    return;
                }
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                _installed = true;
            }
        }

        public static void Uninstall()
        {
            lock (Gate)
            {
                if (!_installed)
                {
                    return;
                }
                AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
                _installed = false;
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string simpleName = new AssemblyName(args.Name).Name;
                string candidate = Path.Combine(PluginPaths.Directory, simpleName + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch (Exception exception)
            {
                // Returning null lets resolution fail the normal way instead of throwing out of
                // the event.
                NativeLog.Failure("resolution de l'assembly " + args.Name, exception);
                return null;
            }
        }
    }
}
