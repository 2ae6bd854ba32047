// Stand-in for the host's SDK (KD.SDK2): the CAD host program cannot be had here. Only the
// members that the plug-in calls, plus what the host side sets and reads.
using System.Collections.Generic;

namespace KD.SDK2
{
    /// <summary>
    /// A handle on the one running host: every instance shares what the host holds.
    /// </summary>
    public class Appli
    {
        /// <summary>The items inserted by plug-ins, in order; the host side reads them.</summary>
        public static readonly List<MenuItem> MenuItems = new List<MenuItem>();

        private static string _languageCode;
        private static Scene _scene;

        /// <summary>Set by the host side; null when the host reports none.</summary>
        public string LanguageCode
        {
            get { return _languageCode; }
            set { _languageCode = value; }
        }

        public bool IsSceneAvailable
        {
            get { return _scene != null; }
        }

        /// <summary>The open scene, set by the host side; null when none is open.</summary>
        public Scene Scene
        {
            get { return _scene; }
            set { _scene = value; }
        }

        public MenuItem InsertMenuItem(MenuItemInsertionInfo info, MenuItem.StandardId parent, MenuItemInsertionPosition position)
        {
            MenuItem item = new MenuItem(info);
            MenuItems.Add(item);
            return item;
        }

        public void RemoveMenuItem(MenuItem item)
        {
            MenuItems.Remove(item);
        }

        public class MenuItem
        {
            internal MenuItem(MenuItemInsertionInfo info)
            {
                Info = info;
            }

            public MenuItemInsertionInfo Info { get; private set; }

            public enum StandardId
            {
                Tools
            }
        }

        public class MenuItemInsertionInfo
        {
            public string Text { get; set; }
            public string IconFilename { get; set; }
            public MenuKeyModifiers KeyModifiers { get; set; }
            public MenuKeyCode KeyCode { get; set; }
            public string DllFilenameWithoutPath { get; set; }
            public string ClassName { get; set; }
            public string MethodName { get; set; }
        }

        public enum MenuKeyModifiers
        {
            None
        }

        public enum MenuKeyCode
        {
            None
        }

        public enum MenuItemInsertionPosition
        {
            NextSibling
        }
    }
}
