/*
 * Checks the loaded plugin set as a whole. The first test reads Game.LoadLog, the log recorded
 * while the plugins were loaded. It checks that the call-shim patcher ran, that the four plugins
 * named here came from BepInEx/plugins, which methods each patched through Harmony, and which keys
 * and defaults their config files were written with. The second test copies the built example
 * program into a fresh temporary folder, runs it twice as a separate dotnet process and checks
 * that a setting edited between the runs is honoured on the second start.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class LoaderTests
    {
        public LoaderTests() => Game.Reset();

        [Fact]
        public void LoaderRunsPatcherLoadsPluginsPatchesTargetsAndWritesTheirSettings()
        {
            Assert.Contains("Running patcher [V81CallShim.Patcher]", Game.LoadLog);
            Assert.Contains("LCOffice.dll: nothing to shim", Game.LoadLog);
            foreach (string line in new[] { "GuaranteeApparatus 1.0.0 loaded.", "Plugin has been awoken!", "Patched Imperium's Sun lookup", "PeterHead is awake" })
            {
                Assert.Contains(line, Game.LoadLog);
            }

            foreach (string guid in new[] { "examplemaker.guaranteeapparatus", "GetItOffMe", "modmaker.imperiumsunfix", "RalriTra.PeterHead" })
            {
                // Each plugin's location must lie under the game root's BepInEx/plugins folder.
                Assert.StartsWith(Path.Combine(Game.Root, "BepInEx", "plugins"), Chainloader.PluginInfos[guid].Location);
            }

            // Each method is checked for a prefix or a postfix by the patch owner id.
            AssertPatched(AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"), "examplemaker.guaranteeapparatus", prefix: true);
            AssertPatched(AccessTools.Method(typeof(RoundManager), "GeneratedFloorPostProcessing"), "examplemaker.guaranteeapparatus", prefix: false);
            AssertPatched(AccessTools.Method(typeof(CentipedeAI), "Start"), "GetItOffMe", prefix: true);
            AssertPatched(AccessTools.Method(typeof(CentipedeAI), "DamagePlayerOnIntervals"), "GetItOffMe", prefix: true);
            AssertPatched(AccessTools.Method(typeof(SpringManAI), "Update"), "RalriTra.PeterHead", prefix: false);
            AssertPatched(AccessTools.Method("Imperium.Core.Lifecycle.ObjectManager:FindObject"), "modmaker.imperiumsunfix", prefix: true);

            string config = Path.Combine(Game.Root, "BepInEx", "config");
            string guarantee = File.ReadAllText(Path.Combine(config, "examplemaker.guaranteeapparatus.cfg"));
            foreach (string key in new[] { "Enabled", "VerboseLogging", "RespectCustomApparatus", "RespectUnknownCustomApparatus", "SpawnFallbackWhenUnknownCustomHasNoDetectedApparatus", "GenerateScanNodesForDetectedCustomApparatus", "ForceVanillaFallbackOnKnownCustomInteriors", "EnableVanillaSetpieceFallback", "MinimumEntranceDistance = 10", "FactoryFlowPatterns = factory,facility,level1flow,level2flow" })
            {
                // The leading newline pins each key to the start of a line, so it can't be
                // satisfied by a longer line ending with the same text.
                Assert.Contains("\n" + key, guarantee);
            }

            string getItOffMe = File.ReadAllText(Path.Combine(config, "GetItOffMe.cfg"));
            // These lines pin each setting's written default value as well as its key.
            foreach (string key in new[] { "Can Die = true", "Death Chance = 0.2", "Enabled = true", "Custom Hurt Chance = true", "Suffocation Hurt Chance = 0.35", "Damage = 15", "Removal Chance = 0.25", "Custom Interval = true", "Removal Interval = 1", "Logging = true" })
            {
                Assert.Contains("\n" + key, getItOffMe);
            }
        }

        [Fact]
        public void StartPlaysTheRoundAndUsesAChangedSettingOnTheNextStart()
        {
            // The parent of the test output folder names the build configuration (for example
            // Debug), so the example is taken from the matching build.
            string source = Path.Combine(Repository(), "example", "bin", new DirectoryInfo(System.AppContext.BaseDirectory).Parent.Name, "net10.0");
            string game = Path.Combine(Path.GetTempPath(), "start-" + System.Guid.NewGuid().ToString("N"));
            // Everything but the config folder is copied, so the first run writes fresh settings
            // files.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + "config" + Path.DirectorySeparatorChar)))
            {
                string target = Path.Combine(game, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            // First run with default settings: each of the three plugins acts during the round.
            string first = Run(game);
            Assert.Contains("[Info: GuaranteeApparatus] fallback vanilla apparatus spawned", first);
            Assert.Contains("[Info: GetItOffMe] Patched the Snare flea with the Centipede Removal Mechanic.", first);
            Assert.Contains("[Info: RalriTra.PeterHead] Peter Enabled", first);
            Assert.DoesNotContain("Patched Imperium's Sun lookup", first);

            string settings = Path.Combine(game, "BepInEx", "config", "examplemaker.guaranteeapparatus.cfg");
            // Turning Enabled off in the written file must stop the fallback on the next start,
            // while the plugin still loads.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("Enabled = true", "Enabled = false"));
            string second = Run(game);
            Assert.Contains("GuaranteeApparatus 1.0.0 loaded.", second);
            Assert.DoesNotContain("fallback vanilla apparatus", second);
        }

        private static void AssertPatched(MethodBase method, string owner, bool prefix)
        {
            // Only the listed owner is looked for; other patches on the same method don't matter.
            Patches patches = Harmony.GetPatchInfo(method);
            Assert.Contains(owner, (prefix ? patches.Prefixes : patches.Postfixes).Select(p => p.owner));
        }

        /// <summary>
        /// Walks up from the test output folder to the folder holding Plugins.sln; if there is
        /// none, Parent reaches null and the loop throws.
        /// </summary>
        private static string Repository()
        {
            DirectoryInfo directory = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Plugins.sln")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }

        private static string Run(string game)
        {
            // Runs the copy as its own process from its folder, capturing both output streams.
            var start = new ProcessStartInfo("dotnet", "example.dll") { WorkingDirectory = game, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start(start);
            // Standard output is read to the end before waiting, so a full pipe can't stall the
            // child while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // On a non-zero exit code the failure message carries both streams.
            Assert.True(process.ExitCode == 0, output + process.StandardError.ReadToEnd());
            return output;
        }
    }
}
