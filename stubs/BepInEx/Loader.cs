// Stand-in for the mod loader's logging and start (BepInEx.Logging, BepInEx.Bootstrap): log
// sources write "[Level: name] message" lines to the console; the chain loader runs the patchers,
// then loads every plug-in DLL and adds each plug-in class to one loader object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Lines go straight to the console. BepInEx instead hands log events to its registered
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Bootstrap
{
    using BepInEx.Logging;

    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: each public static class of a patcher DLL with TargetDLLs, Initialize and
        /// Patch gets Initialize, then Patch for each game DLL that TargetDLLs names.
        /// </summary>
        public static void RunPatchers()
        {
            foreach (string path in DllsUnder(Paths.PatcherPluginPath, SearchOption.TopDirectoryOnly))
            {
                foreach (Type type in LoadTypes(path).Where(t => t.IsPublic && t.IsAbstract && t.IsSealed))
                {
                    const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                    MethodInfo initialize = type.GetMethod("Initialize", flags, null, Type.EmptyTypes, null);
                    MethodInfo patch = type.GetMethod("Patch", flags, null, new[] { typeof(AssemblyDefinition) }, null);
                    // Initialize is required here, and a Finish method is never called. In BepInEx
                    // both are optional.
                    if (type.GetProperty("TargetDLLs", flags)?.GetValue(null) is not IEnumerable<string> targets || initialize == null || patch == null)
                    {
                        continue;
                    }

                    Log.LogInfo($"Running patcher [{type.FullName}]");
                    try
                    {
                        initialize.Invoke(null, null);
                        foreach (string target in targets.Select(name => Path.Combine(Paths.ManagedPath, name)).Where(File.Exists))
                        {
                            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(target);
                            // The patched definition is disposed without being written or loaded,
                            // so a patch here never changes the game code that runs. BepInEx loads
                            // the patched assemblies.
                            patch.Invoke(null, new object[] { assembly });
                        }
                    }
                    catch (TargetInvocationException e)
                    {
                        Log.LogError($"Patcher {type.FullName} failed: {e.InnerException}");
                    }
                }
            }
        }

        /// <summary>
        /// Stand-in only: loads every DLL under plugins, lists each plug-in class by GUID, then adds
        /// them to one loader object, which runs their Awake.
        /// </summary>
        public static void Start()
        {
            // Plug-ins load in file-path order. BepInDependency attributes are not read, so there
            // is none of the dependency sorting or checking that BepInEx does.
            List<Type> pluginTypes = DllsUnder(Paths.PluginPath, SearchOption.AllDirectories)
                .SelectMany(LoadTypes)
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo(metadata, type.Assembly.Location);
            }

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Type type in pluginTypes)
            {
                Log.LogInfo($"Loading [{type.GetCustomAttribute<BepInPlugin>().Name}]");
                manager.AddComponent(type);
            }
        }

        private static IEnumerable<string> DllsUnder(string folder, SearchOption option) =>
            Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.dll", option).OrderBy(path => path, StringComparer.Ordinal)
                : Enumerable.Empty<string>();

        private static Type[] LoadTypes(string path)
        {
            try
            {
                return Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
            {
                Log.LogError($"Could not load {path}: {e.Message}");
                return Type.EmptyTypes;
            }
        }
    }
}
