/*
 * Runs ServiceManager and ServiceInformationStore against a throwaway key under
 * HKLM\SOFTWARE\InstallerTests, created in the constructor and deleted with its subtree in
 * Dispose. The test registers four services through the three registration methods, expects
 * startup order to follow dependency chains, writes the metadata to the store, reads it back and
 * checks the shutdown order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Installer.InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class ServiceManagerTests : IDisposable
    {
        private readonly string _root = @"SOFTWARE\InstallerTests\" + Guid.NewGuid().ToString("N");

        public ServiceManagerTests()
        {
            Registry.LocalMachine.CreateSubKey(_root).Dispose();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_root, false);
        }

        private static string Order(IEnumerable<ServiceInformation> services)
        {
            return string.Concat(services.Select(s => s.Name));
        }

        [Fact]
        public void RegistersStoresAndOrdersServicesByWholeDependencyChains()
        {
            var manager = new ServiceManager();
            // Registrations are read back through the static GetRegisteredServices, so they are
            // cleared first to drop any left by other tests.
            manager.ClearRegisteredServices();
            Assert.True(manager.SetRegistryRoot(_root));
            Assert.False(manager.IsServiceMetadataManaged());
            // Registration order D, A, B, C; A needs B needs C, and D starts delayed.
            Assert.True(manager.RegisterService("D", "d.exe", "DELAYED", null, null, "", null, null));
            Assert.True(manager.RegisterService("A", "a.exe", "AUTO", "LocalSystem", "Alpha", "B", "/service", "first"));
            Assert.True(manager.RegisterDotNetService("B", "b.exe", "auto", null, "C", null, null, null));
            Assert.True(manager.RegisterCustomService("C", "c.exe", "MANUAL", null, null, "c.exe /i", "c.exe /u", null, null));
            // With C needed by B and B needed by A, startup runs C, B, A, and the independent D
            // comes last although it was registered first.
            Assert.Equal("CBAD", Order(ServiceManager.GetRegisteredServices(true)));

            var store = new ServiceInformationStore(_root);
            Assert.Empty(store.GetAllServiceInformation());
            foreach (var service in ServiceManager.GetRegisteredServices(false))
            {
                store.UpdateServiceInformation(service);
            }
            // IsServiceMetadataManaged reports true only once this flag is set.
            store.SetServiceManagerFlag();
            Assert.True(manager.IsServiceMetadataManaged());

            var a = store.GetServiceInformation("A");
            Assert.Equal(new[] { "B" }, a.Dependencies);
            // A was registered second and is expected to carry registration index 2; the fields
            // are compared as one array.
            Assert.Equal(new object[] { "a.exe", RegistrationType.SelfRegister, "AUTO", "LocalSystem", "Alpha", "first", "/service", 2 },
                new object[] { a.Executable, a.RegistrationType, a.StartupType, a.DefaultAccount, a.DisplayName, a.Description, a.RegisterCommandOptions, a.RegistrationIndex });
            var c = store.GetAllServiceInformation().Single(s => s.Name == "C");
            Assert.Equal(new[] { "c.exe /i", "c.exe /u" }, new[] { c.RegisterCommand, c.UnregisterCommand });
            var installed = store.GetServiceInformation().ToList();
            // Shutdown reverses the dependencies: D first, then A before B before C.
            installed.SortForShutdown();
            Assert.Equal("DABC", Order(installed));
        }
    }
}
