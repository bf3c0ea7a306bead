/*
 * Integration tests that run Engine.Install and Engine.Uninstall on real folders under a unique
 * temp directory, using lvcoord packages built in memory as zip archives. xUnit creates a new
 * instance for each test, so each test gets its own root and addins paths, and Dispose deletes the
 * tree afterward. The Install helper fixes the product, the version 1.4.0, the embedded template
 * and the detected Revit builds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Xml.Linq;
using QuasaVel.Setup;
using Xunit;

namespace QuasaVel.Setup.Tests
{
    public class ManifestTests : IDisposable
    {
        private const string Dll = "QuasaVel.ClashManager.dll", ManifestName = "QuasaVel.ClashManager.addin";
        private readonly string temp = Path.Combine(Path.GetTempPath(), "SetupTests_" + Guid.NewGuid().ToString("N"));
        private readonly string root, addins;

        public ManifestTests() { root = Path.Combine(temp, "root"); addins = Path.Combine(temp, "addins"); }
        public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

        /// <summary>An lvcoord package as the service would serve it: product.json and "year/dll" entries.</summary>
        private static byte[] Package(string productJsonName = "LV Coordinator", params string[] entries)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // productJsonName lets a test break the package identity, and the 24.2.0
                    // minimum applies only to 2024.
                    Write(zip, "product.json", "{\"product\":\"lvcoord\",\"name\":\"" + productJsonName + "\",\"version\":\"1.4.0\",\"dll\":\"" + Dll + "\",\"addinId\":\"580C028F-ED18-46CE-9A0B-0CC21FDABCC3\",\"manifestName\":\"" + ManifestName + "\",\"minRevit\":{\"2024\":\"24.2.0\"}}");
                    foreach (string year in new[] { "2024", "2025", "2026" }) Write(zip, year + "/" + Dll, "dll " + year);
                    foreach (string entry in entries) Write(zip, entry, "extra");
                }
                // ToArray runs after the ZipArchive is disposed, and disposing it writes the
                // central directory. A MemoryStream still allows ToArray once it is closed.
                return stream.ToArray();
            }
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        }

        private Result Install(byte[] package, string hash, Action<int, string> progress, params int[] years)
        {
            return Engine.Install(package, hash, "lvcoord", "1.4.0", years, root, addins, Engine.Template("lvcoord"), progress, new Dictionary<int, string> { { 2024, "24.1.0.66" }, { 2025, "25.0.2.419" }, { 2026, "26.0.4.409" } });
        }

        private string ManifestPath(int year) { return Path.Combine(addins, year.ToString(), ManifestName); }

        [Fact]
        public void InstallWritesManifestPerYearAndSkipsOldBuilds()
        {
            byte[] package = Package();
            // The uppercase hash still matches because the comparison ignores case. 2022 has no
            // build in the package and 2024 is skipped for its old build, which leaves 2025.
            var result = Install(package, Engine.Hash(package).ToUpperInvariant(), null, 2022, 2024, 2025);
            Assert.Equal(State.Success, result.State);
            Assert.Equal(new[] { 2025 }, result.Years);
            Assert.Equal("Revit 2024 needs update 2024.2 or later for LV Coordinator; skipped.", result.Message);
            Assert.False(File.Exists(ManifestPath(2024)));
            XDocument manifest = XDocument.Load(ManifestPath(2025));
            string assembly = Path.GetFullPath(Path.Combine(root, "1.4.0", "2025", Dll));
            // The manifest's Assembly is the absolute path into this version's 2025 folder.
            Assert.Equal(assembly, (string)manifest.Root.Element("AddIn").Element("Assembly"));
            Assert.Equal("580C028F-ED18-46CE-9A0B-0CC21FDABCC3", (string)manifest.Root.Element("AddIn").Element("AddInId"));
            Assert.Equal("dll 2025", File.ReadAllText(assembly));
        }

        [Theory]
        [InlineData("sha256")]
        [InlineData("identity")]
        [InlineData("dot-segment")]
        [InlineData("top-level")]
        [InlineData("late-failure")]
        public void FailedInstallLeavesNothingAndRestoresManifest(string fault)
        {
            // Each fault stops Install at a different stage. identity fails the name check,
            // dot-segment and top-level fail entry screening, and sha256 hashes a different
            // package. late-failure throws from the 100 percent progress report, after every
            // manifest has been written.
            byte[] package = fault == "identity" ? Package("Smart Clash Solver") : fault == "dot-segment" ? Package("LV Coordinator", "2025/../evil.dll") : fault == "top-level" ? Package("LV Coordinator", "readme.txt") : Package();
            string hash = Engine.Hash(fault == "sha256" ? Package("LV Coordinator", "2026/other.dll") : package);
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath(2025)));
            // This earlier manifest must read the same afterward. Only the late failure overwrites
            // it, and rollback restores it from the backup.
            File.WriteAllText(ManifestPath(2025), "<RevitAddIns>earlier</RevitAddIns>");
            // A failing last progress report (Service logs each one) comes after every manifest is written.
            var result = Install(package, hash, (percent, text) => { if (fault == "late-failure" && percent == 100) throw new IOException("Log is full."); }, 2025, 2026);
            Assert.Equal(State.Error, result.State);
            // In every fault the fresh version folder is gone, either because it was never created
            // or because rollback deleted it.
            Assert.False(Directory.Exists(Path.Combine(root, "1.4.0")));
            Assert.Equal("<RevitAddIns>earlier</RevitAddIns>", File.ReadAllText(ManifestPath(2025)));
            Assert.False(File.Exists(ManifestPath(2026)));
        }

        [Fact]
        public void FailedReinstallKeepsTheInstalledYearFolder()
        {
            byte[] package = Package();
            string hash = Engine.Hash(package), installed = Path.Combine(root, "1.4.0", "2025", Dll);
            // Lists the year folder names in sorted order, so a leftover "~delete-" folder would
            // fail the comparison.
            IEnumerable<string> VersionFolders() => new SortedSet<string>(Array.ConvertAll(Directory.GetDirectories(Path.Combine(root, "1.4.0")), Path.GetFileName));
            Assert.Equal(State.Success, Install(package, hash, null, 2025, 2026).State);
            // Changing the installed dll makes its hash differ from the package, so the next
            // install sets the 2025 folder aside.
            File.WriteAllText(installed, "patched 2025");
            // This reinstall fails after the manifests are written. Rollback deletes the new 2025
            // folder and moves the set-aside one back. 2026 matched the package and was never
            // moved.
            var result = Install(package, hash, (percent, text) => { if (percent == 100) throw new IOException("Log is full."); }, 2025, 2026);
            Assert.Equal(State.Error, result.State);
            Assert.Equal("patched 2025", File.ReadAllText(installed));
            Assert.Equal(new[] { "2025", "2026" }, VersionFolders());
            Assert.Equal(installed, (string)XDocument.Load(ManifestPath(2025)).Root.Element("AddIn").Element("Assembly"));
            // A clean reinstall replaces the patched 2025 folder and deletes the set-aside copy.
            Assert.Equal(State.Success, Install(package, hash, null, 2025, 2026).State);
            Assert.Equal("dll 2025", File.ReadAllText(installed));
            Assert.Equal(new[] { "2025", "2026" }, VersionFolders());
        }

        [Fact]
        public void UninstallRemovesOnlyOwnedManifestsAndRoot()
        {
            byte[] package = Package();
            Assert.Equal(State.Success, Install(package, Engine.Hash(package), null, 2025, 2026).State);
            string template = Engine.Template("lvcoord");
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath(2023)));
            // This manifest has the right id but an Assembly outside root, so Uninstall must keep
            // it.
            File.WriteAllText(ManifestPath(2023), Engine.Manifest(template, Path.Combine(temp, "elsewhere", Dll)));
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath(2024)));
            // This one points under root but carries a different id, so it is kept too.
            File.WriteAllText(ManifestPath(2024), Engine.Manifest(template.Replace("580C028F-ED18-46CE-9A0B-0CC21FDABCC3", Guid.NewGuid().ToString()), Path.Combine(root, "1.4.0", "2024", Dll)));
            // True means every folder under root, and root itself, was deleted.
            Assert.True(Engine.Uninstall(root, addins, template, "lvcoord"));
            Assert.False(File.Exists(ManifestPath(2025)));
            Assert.False(File.Exists(ManifestPath(2026)));
            Assert.True(File.Exists(ManifestPath(2023)));
            Assert.True(File.Exists(ManifestPath(2024)));
            Assert.False(Directory.Exists(root));
        }
    }
}
