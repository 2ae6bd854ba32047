using KD.SDK2;
using System.Runtime.CompilerServices;

namespace PelriZo.InSitu
{
    /// <summary>
    /// The host's entry point. The host calls the menu item's action by the class and
    /// method names registered with it.
    /// </summary>
    public class Plugin
    {
        private static Appli.MenuItem _menuItem;

        /// <summary>
        /// The return value tells the host whether loading succeeded; no exception may escape into
        /// the host.
        /// </summary>
        public bool OnPluginLoad(int callParams)
        {
            try
            {
                // Installed first so the SDK and WebView2 assemblies beside the plugin can be
                // resolved.
                AssemblyResolver.Install();

                Appli appli = new Appli();
                // Removes an item from an earlier load in this process so reloading does not leave
                // duplicate menu entries.
                TryRemoveMenuItem(appli);

                Appli.MenuItemInsertionInfo insertionInfo = new Appli.MenuItemInsertionInfo
                {
                    Text = NativeStrings.MenuItemText(appli),
                    IconFilename = string.Empty,
                    KeyModifiers = Appli.MenuKeyModifiers.None,
                    KeyCode = Appli.MenuKeyCode.None,
                    DllFilenameWithoutPath = PluginPaths.AssemblyFileName,
                    ClassName = "Plugin",
                    MethodName = "OnOpenPelriZo"
                };

                _menuItem = appli.InsertMenuItem(
                    insertionInfo,
                    Appli.MenuItem.StandardId.Tools,
                    Appli.MenuItemInsertionPosition.NextSibling);
                return true;
            }
            catch (System.Exception exception)
            {
                NativeLog.Failure("chargement du plugin", exception);
                return false;
            }
        }

        public bool OnPluginUnload(int callParams)
        {
            try
            {
                // The window is closed before the resolver goes away, while its assemblies can
                // still load.
                CloseWindow();
                RemoveMenuItem(new Appli());
                return true;
            }
            catch (System.Exception exception)
            {
                NativeLog.Failure("dechargement du plugin", exception);
                return false;
            }
            finally
            {
                // In finally, so the handler is removed even when unloading fails partway.
                AssemblyResolver.Uninstall();
            }
        }

        /// <summary>The host invokes this by the name registered with the menu item.</summary>
        public bool OnOpenPelriZo(int callParams)
        {
            try
            {
                // Installed again here in case the menu is used after an unload.
                AssemblyResolver.Install();
                OpenWindow();
                return true;
            }
            catch (System.Exception exception)
            {
                NativeLog.Failure("ouverture de la fenetre", exception);
                NativeStrings.ShowError(NativeStrings.WebViewUnavailable(NativeStrings.TryCreateAppli()));
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps EmbedWindow and WebView2 from being resolved while the caller is
        /// compiled, before the resolver is installed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenWindow()
        {
            // Kept separate so the resolver is installed before the window's dependencies load.
            EmbedWindow.ShowSingleton();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseWindow()
        {
            try
            {
                EmbedWindow.CloseIfOpen();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Removes the menu item this plugin added, but never an item something else owns:
        /// only a handle this object actually created is ever removed. Failures are ignored.
        /// </summary>
        private static void TryRemoveMenuItem(Appli appli)
        {
            try
            {
                RemoveMenuItem(appli);
            }
            catch (System.Exception)
            {
            }
        }

        private static void RemoveMenuItem(Appli appli)
        {
            if (_menuItem == null)
            {
                return;
            }

            Appli.MenuItem item = _menuItem;
            // Cleared before the host call, so a failing removal is never retried on the same
            // handle.
            _menuItem = null;
            appli.RemoveMenuItem(item);
        }
    }
}
