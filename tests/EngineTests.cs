/*
 * Unit tests for Engine's pure decision logic, with no disk or network access: choosing the
 * product, detecting Revit folders through an injected file check, planning years and validating
 * the authorization reply. Only the paths placed in the HashSet count as existing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuasaVel.Setup;
using Xunit;

namespace QuasaVel.Setup.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProductComesFromFileNameThenArguments()
        {
            bool uninstall;
            // Spaces and underscores are removed, so "LVStudioSetup.exe" contains "LVStudio" and
            // neither earlier product name matches.
            Assert.Equal("lvstudio", Engine.SelectProduct("LV_Studio Setup.exe", new string[0], out uninstall));
            Assert.False(uninstall);
            Assert.Equal("lvcoord", Engine.SelectProduct("Other Setup.exe", new string[0], out uninstall));
            // /product overrides the lvstudio taken from the file name, and /uninstall only sets
            // the out flag.
            Assert.Equal("lvmodel", Engine.SelectProduct("LV_Studio Setup.exe", new[] { "/product", "lvmodel", "/uninstall" }, out uninstall));
            Assert.True(uninstall);
        }

        [Fact]
        public void BadArgumentOrUnknownProductThrows()
        {
            bool uninstall;
            Assert.StartsWith("Usage: QuasaVel Setup.exe", Assert.Throws<ArgumentException>(() => Engine.SelectProduct("QuasaVel Setup.exe", new[] { "/silent" }, out uninstall)).Message);
            // A trailing /product has no value to take, so it reaches the usage error rather than
            // the unknown-product error.
            Assert.StartsWith("Usage:", Assert.Throws<ArgumentException>(() => Engine.SelectProduct("QuasaVel Setup.exe", new[] { "/product" }, out uninstall)).Message);
            // lvdraw gets through argument parsing and fails only the later product table check.
            Assert.Equal("Unknown product: lvdraw", Assert.Throws<ArgumentException>(() => Engine.SelectProduct("QuasaVel Setup.exe", new[] { "/product", "lvdraw" }, out uninstall)).Message);
        }
    }

    public class RouteTests
    {
        [Fact]
        public void FindRevitKeepsFirstExistingFolderOfEachSupportedYear()
        {
            var files = new HashSet<string> { Path.Combine("second", "RevitAPI.dll"), Path.Combine("third", "RevitAPI.dll"), Path.Combine("parent", "Revit 2025", "RevitAPI.dll"), Path.Combine("old", "RevitAPI.dll") };
            // Traced: "missing" has no RevitAPI.dll, null is skipped as blank, and the quoted
            // "second" is unquoted and wins, so "third" is ignored. For 2025, the "Revit 2025"
            // child of "parent" is found. 2019 is dropped as unsupported even though its file
            // exists.
            var candidates = new[] { Pair(2024, "missing"), Pair(2024, null), Pair(2024, "\"second\""), Pair(2024, "third"), Pair(2025, "parent"), Pair(2019, "old") };
            var found = Engine.FindRevit(candidates, files.Contains);
            Assert.Equal(new Dictionary<int, string> { { 2024, "second" }, { 2025, Path.Combine("parent", "Revit 2025") } }, found);
        }

        private static KeyValuePair<int, string> Pair(int year, string folder) { return new KeyValuePair<int, string>(year, folder); }

        /// <summary>
        /// The pattern is anchored at both ends and allows only an optional "Autodesk " before
        /// "Revit ", so a trailing word or "LT" gives 0.
        /// </summary>
        [Theory]
        [InlineData("Revit 2024", 2024)]
        [InlineData("Autodesk Revit 2025", 2025)]
        [InlineData("2023", 2023)]
        [InlineData("Revit 2024 Update", 0)]
        [InlineData("Revit LT 2024", 0)]
        [InlineData(null, 0)]
        public void YearFromName(string name, int year)
        {
            Assert.Equal(year, Engine.YearFromName(name));
        }

        [Fact]
        public void PlanUsesSupportedYearsOrAdvises()
        {
            // lvcoord accepts every supported year, so the sorted {2021, 2023, 2025} keeps 2023
            // and 2025, while Found still lists 2021.
            var route = Engine.Plan("lvcoord", new[] { 2025, 2021, 2023 });
            Assert.True(route.CanInstall);
            Assert.Equal(new[] { 2023, 2025 }, route.Usable);
            Assert.Equal("2021 / 2023 / 2025", route.Found);
            Assert.Null(route.Advice);
            // lvstudio needs only 2026, so finding 2024 leaves nothing usable and fills in Advice.
            var none = Engine.Plan("lvstudio", new[] { 2024 });
            Assert.False(none.CanInstall);
            Assert.Empty(none.Usable);
            Assert.Equal("LV Studio installs on Revit 2026, which is not on this PC (found Revit 2024). You can still ask for access now and install once Revit 2026 is installed.", none.Advice);
        }
    }

    public class ReplyTests
    {
        /// <summary>
        /// 64 hex digits in mixed case, which the sha256 check accepts.
        /// </summary>
        private static readonly string Sha = new string('a', 32) + new string('F', 32);

        private static string Approval(string version, string pkg, string sha)
        {
            return "{\"authorized\":true,\"version\":\"" + version + "\",\"pkg\":\"" + pkg + "\",\"sha256\":\"" + sha + "\"}";
        }

        [Fact]
        public void ApprovalNeedsSafeVersionPkgAndSha256()
        {
            var reply = Engine.ParseResponse(Approval("1.4.0-beta.2", "packages/lvcoord.zip", Sha));
            Assert.Equal(State.Install, reply.State);
            Assert.Equal("1.4.0-beta.2", reply.Version);
            Assert.Equal("packages/lvcoord.zip", reply.Pkg);
            Assert.Equal(Sha, reply.Sha256);
            // These are rejected in turn: a version with no patch number, a version containing a
            // slash, a blank pkg, a 63-character hash and a hash ending in the non-hex "g".
            foreach (string bad in new[] { Approval("1.4", "p.zip", Sha), Approval("1.4.0/..", "p.zip", Sha), Approval("1.4.0", " ", Sha), Approval("1.4.0", "p.zip", Sha.Substring(1)), Approval("1.4.0", "p.zip", Sha.Substring(1) + "g") })
                AssertDefault(Engine.ParseResponse(bad));
        }

        [Fact]
        public void RefusalNeedsKnownReason()
        {
            var pending = Engine.ParseResponse("{\"authorized\":false,\"reason\":\"pending\",\"message\":\"Waiting.\"}");
            Assert.Equal(State.NotAuthorized, pending.State);
            Assert.Equal("pending", pending.Reason);
            Assert.Equal("Waiting.", pending.Message);
            // With no message, the reason text becomes the Message.
            Assert.Equal("revoked", Engine.ParseResponse("{\"authorized\":false,\"reason\":\"revoked\"}").Message);
            Assert.Equal(State.NotAuthorized, Engine.ParseResponse("{\"authorized\":false,\"reason\":\"not-entitled\"}").State);
            // An unknown reason gets the same answer as an unreachable service.
            AssertDefault(Engine.ParseResponse("{\"authorized\":false,\"reason\":\"expired\",\"message\":\"Old.\"}"));
        }

        [Theory]
        [InlineData("{\"authorized\":\"true\",\"version\":\"1.4.0\",\"pkg\":\"p.zip\"}")]
        [InlineData("{\"authorized\":true,")]
        [InlineData("null")]
        public void MalformedReplyGivesDefaultError(string json)
        {
            AssertDefault(Engine.ParseResponse(json));
        }

        private static void AssertDefault(Reply reply)
        {
            Assert.Equal(State.Error, reply.State);
            // The test compares against a fresh Reply so it does not repeat the default message
            // text.
            Assert.Equal(new Reply().Message, reply.Message);
            Assert.Null(reply.Version);
        }
    }
}
