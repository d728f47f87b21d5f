/*
 * Checks the add-in manifest against the compiled assembly. It finds Landscape.addin by walking up
 * from the test output folder and resolves every entry's FullClassName in EntryPoint's assembly.
 * It then asserts that the Application entry is EntryPoint named Landscape, that every listed
 * class is public, that no public concrete external command is missing from the manifest, and that
 * no two entries share a ClientId.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace Landscape.Tests.Start
{
    public class ManifestTests
    {
        [Fact]
        public void Revit_finds_the_start_and_every_public_command_through_the_manifest()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "002_Landscape", "src", "Landscape.addin"))) folder = folder.Parent;
            var entries = XDocument.Load(Path.Combine(folder.FullName, "002_Landscape", "src", "Landscape.addin")).Root.Elements("AddIn").ToList();

            Type[] types;
            // Types that fail to load come back as null inside the exception, so the rest are kept
            // and the command check can still run.
            try { types = typeof(EntryPoint).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Passing true makes an unresolvable class name throw, which fails the test.
            var named = entries.Select(e => typeof(EntryPoint).Assembly.GetType((string)e.Element("FullClassName"), true)).ToList();

            Assert.Equal(typeof(EntryPoint), named[entries.FindIndex(e => (string)e.Attribute("Type") == "Application")]);
            Assert.Equal("Landscape", (string)entries.Single(e => (string)e.Attribute("Type") == "Application").Element("Name"));
            Assert.All(named, t => Assert.True(t.IsPublic, t.FullName));
            var commands = types.Where(t => t.IsPublic && !t.IsAbstract && t.GetInterface(typeof(IExternalCommand).FullName) != null).Select(t => t.FullName);
            Assert.Empty(commands.Except(named.Select(t => t.FullName)));
            Assert.Equal(entries.Count, entries.Select(e => (string)e.Element("ClientId")).Distinct().Count());
        }
    }
}
