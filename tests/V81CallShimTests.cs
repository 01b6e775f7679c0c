/*
 * Tests the call-shim patcher, which rewrites plugins built against a newer game assembly so they
 * run on the older v81 one. Three C# sources are compiled in memory with Roslyn: the newer API,
 * the v81 API, and a plugin built against the newer one. The test lays out a throwaway game root
 * with the patcher, the v81 Assembly-CSharp and several plugins, then runs Chainloader.RunPatchers
 * there. It checks the log and the backups, then loads the rewritten plugin in GameContext beside
 * the v81 assembly to see how its calls, field read and Harmony patches behave.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class V81CallShimTests
    {
        /// <summary>
        /// The API the plugin is compiled against: one-argument methods, an Explode method, and
        /// credits wrapped in a NetworkVariable.
        /// </summary>
        private const string NewerGame = @"
namespace Unity.Netcode { public class NetworkVariable<T> { public T Value { get; set; } } }
public class GameApi
{
    public Unity.Netcode.NetworkVariable<int> credits;
    public static string Describe(int count) => ""newer"";
    public static string Measure(int count) => ""newer"";
    public static void Explode() { }
}";

        /// <summary>
        /// The v81 API: Describe takes optional parameters whose defaults show up in its result,
        /// Measure has an extra DateTime parameter, credits is a plain int set to 7, and there is
        /// no Explode.
        /// </summary>
        private const string V81Game = @"
using System.Globalization;
public enum Mode { First, Second }
public class GameApi
{
    public int credits = 7;
    public static string Describe(int count, bool loud = true, int times = 3, float scale = 1.5f, string tag = ""v81"", Mode mode = Mode.Second, object extra = null) =>
        string.Join(""|"", count, loud, times, scale.ToString(CultureInfo.InvariantCulture), tag, mode, extra == null);
    public static string Measure(int count, System.DateTime when = default) => ""v81"";
}";

        /// <summary>
        /// The plugin uses the newer API three ways (Describe call, credits read, Measure call) and
        /// patches Explode and Describe.
        /// </summary>
        private const string Plugin = @"
using HarmonyLib;
public static class Calls
{
    public static string CallDescribe() => GameApi.Describe(5);
    public static int ReadCredits(GameApi api) => api.credits.Value;
    public static string CallMeasure() => GameApi.Measure(1);
}
[HarmonyPatch]
public static class Patches
{
    [HarmonyPatch(typeof(GameApi), ""Explode""), HarmonyPrefix]
    public static void BeforeExplode() { }

    [HarmonyPatch(typeof(GameApi), ""Describe""), HarmonyPostfix]
    public static void AfterDescribe(ref string __result) => __result += ""!"";
}";

        public V81CallShimTests() => Game.Reset();

        [Fact]
        public void PatcherRetargetsCallsFieldReadsAndDeadPatchesInTheNamedPlugins()
        {
            string root = Path.Combine(Path.GetTempPath(), "v81-" + Guid.NewGuid().ToString("N"));
            string managed = Path.Combine(root, "Game_Data", "Managed");
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(managed);
            Directory.CreateDirectory(Path.Combine(plugins, "Office"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "patchers"));
            // Only the patcher is copied into the temporary root's patchers folder.
            File.Copy(Path.Combine(Game.Root, "BepInEx", "patchers", "V81CallShim.dll"), Path.Combine(root, "BepInEx", "patchers", "V81CallShim.dll"));
            byte[] v81 = Compile("Assembly-CSharp", V81Game);
            File.WriteAllBytes(Path.Combine(managed, "Assembly-CSharp.dll"), v81);
            // Compiled against the newer API, then placed next to the v81 assembly it must be
            // shimmed for.
            byte[] plugin = Compile("OfficePlugin", Plugin, Compile("Assembly-CSharp", NewerGame));
            string office = Path.Combine(plugins, "Office", "LCOffice.dll");
            File.WriteAllBytes(office, plugin);
            // A three-byte file that isn't an assembly, to show that an unreadable plugin is
            // logged and skipped.
            File.WriteAllBytes(Path.Combine(plugins, "Matty's Fixes.dll"), new byte[] { 1, 2, 3 });
            // A plugin already built against v81 has nothing to shim.
            File.WriteAllBytes(Path.Combine(plugins, "BunkbedRevive.dll"), Compile("BunkbedRevive", "public static class Calls { public static string Call() => GameApi.Describe(1); }", v81));

            // RunPatchers works from the current directory and BepInEx's game root path, so both
            // point at the temporary root and are put back in finally.
            string previousDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            Paths.SetGameRootPath(root);
            try
            {
                Chainloader.RunPatchers();
            }
            finally
            {
                Paths.SetGameRootPath(Game.Root);
                Environment.CurrentDirectory = previousDirectory;
            }

            string log = Game.Log.ToString();
            // The two rewrites are the Describe call and the credits read; the one disabled patch
            // is the Explode prefix, which has no v81 method.
            Assert.Contains("LCOffice.dll: retargeted 2 call(s)/field read(s) to v81, disabled 1 patch(es) with no v81 target", log);
            Assert.Contains("Could not shim " + Path.Combine(plugins, "Matty's Fixes.dll"), log);
            Assert.Contains("BunkbedRevive.dll: nothing to shim", log);
            // The rewritten plugin's original bytes are kept beside it, while the unchanged plugin
            // gets no backup.
            Assert.Equal(plugin, File.ReadAllBytes(office + ".v81shim.backup"));
            Assert.False(File.Exists(Path.Combine(plugins, "BunkbedRevive.dll.v81shim.backup")));

            var context = new GameContext(managed);
            Assembly shimmed = context.LoadFromAssemblyPath(office);
            // Applying the plugin's patches shows the Describe postfix still works.
            new Harmony("v81-test").PatchAll(shimmed);
            Type calls = shimmed.GetType("Calls");
            // Describe(5) now gets v81's defaults, giving 5|True|3|1.5|v81|Second|True, and the
            // postfix appends the final !.
            Assert.Equal("5|True|3|1.5|v81|Second|True!", calls.GetMethod("CallDescribe").Invoke(null, null));
            object api = Activator.CreateInstance(context.Game.GetType("GameApi"));
            // The credits read now takes the plain int field, giving 7.
            Assert.Equal(7, calls.GetMethod("ReadCredits").Invoke(null, new[] { api }));
            // Measure was left as compiled, and its one-argument signature doesn't exist on v81.
            var leftAlone = Assert.Throws<TargetInvocationException>(() => calls.GetMethod("CallMeasure").Invoke(null, null));
            Assert.IsType<MissingMethodException>(leftAlone.InnerException);
        }

        private static byte[] Compile(string name, string source, params byte[][] references)
        {
            // References System.* and netstandard from the running runtime, plus Harmony and any
            // in-memory images passed in.
            var platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Where(path => Path.GetFileName(path).StartsWith("System.") || Path.GetFileName(path) == "netstandard.dll")
                .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
                .Append(MetadataReference.CreateFromFile(typeof(Harmony).Assembly.Location))
                .Concat(references.Select(bytes => MetadataReference.CreateFromImage(bytes)));
            var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, platform, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var stream = new MemoryStream();
            var result = compilation.Emit(stream);
            // A failed build fails the test with the compiler diagnostics.
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            return stream.ToArray();
        }

        /// <summary>
        /// Loads a plug-in beside the older game's Assembly-CSharp, as the game would.
        /// </summary>
        private sealed class GameContext : AssemblyLoadContext
        {
            public GameContext(string managed) : base(isCollectible: true)
            {
                // The v81 Assembly-CSharp is loaded up front so plugin references resolve to it.
                Game = LoadFromAssemblyPath(Path.Combine(managed, "Assembly-CSharp.dll"));
            }

            public Assembly Game { get; }

            /// <summary>
            /// Only Assembly-CSharp is redirected; returning null leaves every other name to the
            /// default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => name.Name == "Assembly-CSharp" ? Game : null;
        }
    }
}
