/*
 * Loads the plug-in assembly named by the first argument and calls OnPluginLoad(0) on its type
 * named Plugin by reflection. It then shows a window whose Tools menu lists the items that call
 * added to Appli.MenuItems. A menu click calls the named method on a fresh instance, and closing
 * the window calls OnPluginUnload(0) on the first instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KD.SDK2;

namespace Host
{
    /// <summary>
    /// Does the host program's part for the plug-in, over the stand-in of its SDK: loads the DLL,
    /// shows its Tools items and calls them, unloads it when the window closes.
    /// Usage: Host.exe PLUGIN.dll [LANGUAGE_CODE]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            // Appli keeps its values in static fields, so setting the code through a throwaway
            // instance lets the plug-in read it during load; with no second argument the code is
            // null.
            new Appli().LanguageCode = args.Length > 1 ? args[1] : null;

            // The path is made absolute so the click handler can find the item's DLL in the same
            // folder.
            string pluginPath = Path.GetFullPath(args[0]);
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            object instance = CreatePlugin(plugin, "Plugin");
            Console.WriteLine("OnPluginLoad: " + Call(instance, "OnPluginLoad"));

            Form window = new Form { Text = "Host", Width = 800, Height = 600 };
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem tools = new ToolStripMenuItem("Tools");
            // The list is read once, after the load call, so items inserted later never appear.
            foreach (Appli.MenuItem item in Appli.MenuItems)
            {
                Appli.MenuItemInsertionInfo info = item.Info;
                tools.DropDownItems.Add(info.Text, null, (sender, arguments) =>
                {
                    Assembly owner = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(pluginPath), info.DllFilenameWithoutPath));
                    Console.WriteLine(info.MethodName + ": " + Call(CreatePlugin(owner, info.ClassName), info.MethodName));
                });
            }
            menu.Items.Add(tools);
            window.MainMenuStrip = menu;
            window.Controls.Add(menu);
            window.FormClosed += (sender, arguments) => Console.WriteLine("OnPluginUnload: " + Call(instance, "OnPluginUnload"));
            Application.Run(window);
        }

        private static object CreatePlugin(Assembly assembly, string className)
        {
            return Activator.CreateInstance(assembly.GetTypes().First(type => type.Name == className));
        }

        private static object Call(object instance, string methodName)
        {
            // The method is looked up by name alone and called with one int argument, 0.
            return instance.GetType().GetMethod(methodName).Invoke(instance, new object[] { 0 });
        }
    }
}
