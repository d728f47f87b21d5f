using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.IoC.Revit;
using Landscape.Contours.IUpdaters;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZENBERA.AutoUpdate.Revit;

namespace Landscape.Tests.Start
{
    /// <summary>
    /// The WPF-free steps of the add-in's start (EntryPoint.OnStartup), as Revit runs them.
    /// </summary>
    public class StartTests
    {
        private static readonly UIApplication Host = new UIApplication(new Application()) { ActiveAddInId = new AddInId(new Guid("9d7a6140-d33a-4bc4-addd-8eb27d4a573f")) };
        private static readonly UIControlledApplication StartingHost = new UIControlledApplication(Host);

        // The views' registrations name WPF types, which don't load under Mono.
        public class HeadlessApp : SMPApp
        {
            protected override void RegisterViews(IServiceCollection services) { }
        }

        [Fact]
        public void The_start_builds_one_app_and_registers_the_contour_label_updater()
        {
            HeadlessApp app;
            using (new DLLLocator(null))
            {
                app = RevitAppBootStrapper<HeadlessApp>.TryInit(StartingHost);
                app.ActiveServiceProvider.GetRequiredService<ContourLabelUpdater>();
                AutoUpdateLoader.Instance.TryInitAutoUpdate(() => StartingHost);
            }

            Assert.True(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(Host.ActiveAddInId, new Guid("{141CD690-2A19-4378-A306-2B7A6FB00296}"))));
            Assert.Same(Host, app.UIApplication);
            Assert.Same(app, RevitAppBootStrapper<HeadlessApp>.TryInit(Host));
            Assert.Same(app.ActiveServiceProvider.GetRequiredService<ContourLabelUpdater>(), app.ActiveServiceProvider.GetRequiredService<ContourLabelUpdater>());
            var root = app.ActiveServiceProvider;
            using (app.NewScope())
                Assert.NotSame(root, app.ActiveServiceProvider);
            Assert.Same(root, app.ActiveServiceProvider);
        }

        [Fact]
        public void The_locator_loads_assemblies_from_its_folder_only_while_it_lives()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            EmitAssembly(folder, "Probe");
            EmitAssembly(folder, "Probe2");

            using (new DLLLocator(folder))
                Assert.Equal("Probe", Assembly.Load("Probe, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null").GetName().Name);
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("Probe2, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
        }

        private static void EmitAssembly(string folder, string name)
        {
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name) { Version = new Version(1, 0, 0, 0) }, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name, name + ".dll").DefineType(name + ".Marker", TypeAttributes.Public).CreateType();
            builder.Save(name + ".dll");
        }

        [Fact]
        public void Revit_2021_to_2025_and_an_unknown_version_are_supported()
        {
            var application = new Application();
            AppInfo.UIApp = new UIApplication(application);
            foreach (var version in new[] { "2021", "2025", "abc" })
            {
                application.VersionNumber = version;
                Assert.True(AppInfo.CheckVersion(new UIApplication(new Application())));
            }
        }
    }
}
