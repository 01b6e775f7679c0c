using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

/// <summary>
/// The game's own assemblies are loaded from its managed folder, as the game does, before the
/// start touches any of their types.
/// </summary>
internal static class GameAssemblies
{
    [ModuleInitializer]
    internal static void LoadFromManagedFolder()
    {
        string managed = Path.Combine(System.AppContext.BaseDirectory, "Game_Data", "Managed");
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string path = Path.Combine(managed, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
    }
}
