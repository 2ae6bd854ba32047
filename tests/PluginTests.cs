/*
 * Tests the plug-in's load and unload against Appli's static menu list. The shared Host collection
 * keeps these tests from running in parallel with the capture tests.
 */
using System.Linq;
using System.Reflection;
using KD.SDK2;
using Xunit;

namespace PelriZo.InSitu.Tests
{
    /// <summary>Jobs 1, 2 and 4: the plug-in as the host loads, calls and unloads it.</summary>
    [Collection("Host")]
    public class PluginTests
    {
        [Fact]
        public void LoadAddsOneToolsItemThatNamesThePluginsOpenMethod()
        {
            new Appli().LanguageCode = "fr-FR";
            Plugin plugin = new Plugin();
            Assert.True(plugin.OnPluginLoad(0));
            // A second load must not add a second item.
            Assert.True(plugin.OnPluginLoad(0));

            Appli.MenuItemInsertionInfo info = Assert.Single(Appli.MenuItems).Info;
            Assert.Equal("Rendu IA PelriZo...", info.Text);
            Assert.Equal("PelriZo.InSitu.dll", info.DllFilenameWithoutPath);
            Assert.Equal(typeof(Plugin).Name, info.ClassName);
            // The host calls the named method by reflection with one int, so a public instance
            // method taking an int must exist.
            Assert.NotNull(typeof(Plugin).GetMethod(info.MethodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null));

            Assert.True(plugin.OnPluginUnload(0));
            Assert.Empty(Appli.MenuItems);
        }

        [Fact]
        public void AnotherLanguageCodeGivesEnglish()
        {
            new Appli().LanguageCode = "de";
            Plugin plugin = new Plugin();
            plugin.OnPluginLoad(0);
            try
            {
                Assert.Equal("PelriZo AI render...", Appli.MenuItems.Single().Info.Text);
            }
            finally
            {
                // Unloading in finally keeps a failed assert from leaving an item in the static
                // list for later tests.
                plugin.OnPluginUnload(0);
            }
        }
    }
}
