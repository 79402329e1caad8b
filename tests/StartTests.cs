/*
 * Covers startup and settings: the plugin loaded by the chainloader with its config file and
 * Harmony patches, and conflict detection in this process and in a separate Example.dll run. It
 * also covers a hidden flag set from config text, Treat overrides and clamps, config schema wiping
 * and pruning, and the paging arithmetic. Every test shares the one loaded plugin, so tests that
 * change the plugin list, the console or the bound config put them back in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace StationAssistant.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void ChainloaderStartsThePluginAndTheMenuAppliesTheFeatures()
        {
            Assert.Same(Plugin.Instance, Chainloader.PluginInfos["com.jalnomex.dsp.stationassistant"].Instance);
            // HostTest points Paths.ConfigPath at a new temporary folder, so this file was written
            // by the current run.
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "com.jalnomex.dsp.stationassistant.cfg")));
            Assert.False(ConflictStartup.Blocked);
            Assert.Contains(AccessTools.Method(typeof(StationComponent), "Init"), Harmony.GetAllPatchedMethods());
            Assert.Contains(AccessTools.Method(typeof(UIStationWindow), "_OnUpdate"), Harmony.GetAllPatchedMethods());
        }

        [Fact]
        public void ConflictingPluginBlocksTheFeatures()
        {
            // The example runs in its own process with this folder as its working directory, so it
            // reads the config written below, which asks for ten interstellar slots on build.
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.jalnomex.dsp.stationassistant.cfg"),
                "[_ConfigSchema]\nVersion = 2\n[SlotsChange]\nExpandOnBuild = true\nAutoStellarSlots = 10\n");
            Assert.Contains("interstellar tower: 10 slots", RunExample(dir, ""));
            // With the argument, the conflict message is printed and the tower stays at five
            // slots, so the config's setting was not applied.
            var blocked = RunExample(dir, "LogisticsStationSlots");
            Assert.Contains(LogisticsStationSlotsConflict.GetErrorMessage(), blocked);
            Assert.Contains("interstellar tower: 5 slots", blocked);
        }

        [Theory]
        [InlineData("local.logisticsstationslots", "Other")]
        [InlineData("someone.else", "logisticsstationslots")]
        [InlineData("fork.LogisticsStationSlots.v2", "Other")]
        public void ConflictMatchesGuidNameOrGuidPart(string guid, string name)
        {
            // The three cases match a GUID that differs only in case, a plugin name alone, and the
            // name inside a longer GUID; removing the entry in finally keeps later tests free of
            // the conflict.
            Assert.False(LogisticsStationSlotsConflict.IsPresent());
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
            try
            {
                Assert.True(LogisticsStationSlotsConflict.IsPresent());
            }
            finally
            {
                Chainloader.PluginInfos.Remove(guid);
            }
        }

        [Fact]
        public void CatTextTurnsTheFlagOnAndLogs()
        {
            // Bind with an existing section and key returns the plugin's existing entry, so the
            // value set below is the one the plugin holds.
            var cat = Plugin.Instance.Config.Bind("Special", "YummiIsAGoodCat", "yes", "");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // One text turns the flag on and another turns it off; the log line is expected
                // exactly once across both calls.
                cat.Value = "我是一只猫";
                CatFeature.Apply();
                Assert.True(CatFeature.Enabled);
                cat.Value = "我是一只狗";
                CatFeature.Apply();
                Assert.False(CatFeature.Enabled);
            }
            finally
            {
                Console.SetOut(console);
                cat.Value = "yes";
            }
            Assert.Single(output.ToString().Split('\n'), l => l.Contains("隐藏功能入口已打开"));
        }

        [Fact]
        public void TreatOverridesWinAndSlotSettingsClamp()
        {
            // The config says false, but the Treat override wins.
            Plugin.Instance.Config.Bind("SlotsChange", "ExpandOnOpen", false, "").Value = false;
            Treat.ExpandOnOpen(true);
            Assert.True(Settings.ExpandOnOpen);
            Treat.ExpandOnOpen(false);
            // Slot counts are clamped to the range -1 to 32: -5 becomes -1 and 50 becomes 32.
            Treat.AutoStellarSlots(-5);
            Assert.Equal(-1, Settings.AutoStellar);
            Treat.AutoPlanetarySlots(50);
            Assert.Equal(32, Settings.AutoPlanetary);
        }

        [Fact]
        public void ConfigBelowSchemaTwoIsWipedAndUnknownKeysArePruned()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg");
            try
            {
                // With no _ConfigSchema section the file counts as old: the stored false is
                // dropped, the setting reads true and Version = 2 is written.
                File.WriteAllText(path, "[Items]\nAllowDuplicateItems = false\n[Old]\nGone = 1\n");
                Settings.Bind(new ConfigFile(path, false));
                Assert.True(Settings.AllowDuplicate);
                Assert.Contains("Version = 2", File.ReadAllText(path));

                // At schema 2 the stored value is kept, while the unknown Old section's key and
                // its comment are removed from the file.
                File.WriteAllText(path, "[_ConfigSchema]\nVersion = 2\n[Items]\nAllowDuplicateItems = false\n[Old]\n## old\nGone = 1\n");
                Settings.Bind(new ConfigFile(path, false));
                Assert.False(Settings.AllowDuplicate);
                Assert.DoesNotContain("Gone", File.ReadAllText(path));
                Assert.DoesNotContain("## old", File.ReadAllText(path));
            }
            finally
            {
                // Rebinding the plugin's own config leaves Settings on it for later tests.
                Settings.Bind(Plugin.Instance.Config);
            }
        }

        [Fact]
        public void PagesCountAndAnchorTheLastPageToTheEnd()
        {
            // Count rounds up, so 12 slots at 5 give 3 pages, and a size of 0 gives 12. The Start
            // cases fit page times size, clamped into 0 to total minus size: page 2 gives 7
            // instead of 10, page 9 gives 7, page -1 gives 0, and five slots at five give 0.
            Assert.Equal(1, Pages.Count(5, 5));
            Assert.Equal(3, Pages.Count(12, 5));
            Assert.Equal(12, Pages.Count(12, 0));
            Assert.Equal(5, Pages.Start(1, 12, 5));
            Assert.Equal(7, Pages.Start(2, 12, 5));
            Assert.Equal(7, Pages.Start(9, 12, 5));
            Assert.Equal(0, Pages.Start(-1, 12, 5));
            Assert.Equal(0, Pages.Start(1, 5, 5));
        }

        private static string RunExample(string dir, string args)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + args)
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            // Reading all the output before WaitForExit keeps a full pipe from stalling the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
