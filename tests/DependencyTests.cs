/*
 * Checks that a plug-in dependency is found in the test assembly's folder from inside a separate
 * app domain whose base folder is a new empty temp directory, even when it is requested as version
 * 9.9.9.9. HostSide runs inside that domain, installs the resolver there and reports where the
 * assembly came from.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PelriZo.InSitu.Tests
{
    /// <summary>Job 5: the plug-in's dependencies come from its own folder, not the host's.</summary>
    public class DependencyTests
    {
        [Fact]
        public void ADependencyBesideThePluginResolvesUnderAnotherVersion()
        {
            string pluginFolder = Path.GetDirectoryName(new Uri(typeof(Plugin).Assembly.CodeBase).LocalPath);
            // The host's folder holds none of the plug-in's dependencies.
            AppDomain host = AppDomain.CreateDomain("host", null, new AppDomainSetup
            {
                ApplicationBase = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName
            });
            try
            {
                // HostSide derives from MarshalByRefObject, so the test gets a proxy and each call
                // runs inside the host domain.
                HostSide side = (HostSide)host.CreateInstanceFromAndUnwrap(
                    Path.Combine(pluginFolder, "PelriZo.InSitu.Tests.dll"), typeof(HostSide).FullName);
                // Installed before the Load call, so the resolver is in place when the empty base
                // folder yields nothing.
                side.InstallResolver();
                // Asked by the host, so the runtime looks only in the host's folder.
                host.Load("Microsoft.Web.WebView2.Core, Version=9.9.9.9, Culture=neutral, PublicKeyToken=2a8ab48044d2601e");
                Assert.Equal(Path.Combine(pluginFolder, "Microsoft.Web.WebView2.Core.dll"), side.LoadedFrom("Microsoft.Web.WebView2.Core"));
            }
            finally
            {
                // Unloading drops every assembly loaded into the domain, so later tests start
                // clean.
                AppDomain.Unload(host);
            }
        }

        public class HostSide : MarshalByRefObject
        {
            public void InstallResolver()
            {
                AssemblyResolver.Install();
            }

            public string LoadedFrom(string simpleName)
            {
                // Single throws if no assembly, or more than one, with that simple name is loaded
                // in this domain.
                return new Uri(AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == simpleName).CodeBase).LocalPath;
            }
        }
    }
}
