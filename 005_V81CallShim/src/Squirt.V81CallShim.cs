/*
 * A BepInEx preloader patcher that uses Mono.Cecil to rewrite the listed plugin DLLs on disk, so
 * that they load against the v81 Assembly-CSharp. Initialize finds each copy under the plugin
 * folder and passes it to ShimFile. For each method body, ShimFile retargets calls to missing
 * methods onto overloads with defaulted trailing parameters, and swaps missing
 * NetworkVariable<T>.Value reads for plain fields. It also strips Harmony patch attributes whose
 * target member is gone. A changed file is written through a temporary file after a one-time
 * backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace V81CallShim;

public static class Patcher
{
    /// <summary>
    /// These are exact file names, not wildcards, and every subfolder is searched, so one name can
    /// match several copies.
    /// </summary>
    private static readonly string[] TargetPluginFiles =
    [
        "LCOffice.dll",
        "Matty's Fixes.dll",
        "BunkbedRevive.dll",
    ];

    private static readonly ManualLogSource Log = Logger.CreateLogSource("V81CallShim");

    // No assembly is patched in memory: the plugin files are rewritten on disk
    // in Initialize.
    public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

    /// <summary>
    /// TargetDLLs is empty, so no assembly is handed to this method; it only gives the patcher the
    /// Patch member that BepInEx expects.
    /// </summary>
    public static void Patch(AssemblyDefinition assembly)
    {
    }

    /// <summary>
    /// Each matched file is shimmed separately, so an exception in one file is logged and the
    /// remaining files are still processed.
    /// </summary>
    public static void Initialize()
    {
        foreach (string file in TargetPluginFiles)
        {
            foreach (string path in Directory.GetFiles(Paths.PluginPath, file, SearchOption.AllDirectories))
            {
                try
                {
                    ShimFile(path);
                }
                catch (Exception e)
                {
                    Log.LogError($"Could not shim {path}: {e}");
                }
            }
        }
    }

    private static void ShimFile(string path)
    {
        // These search folders let Cecil find the game's assemblies, the BepInEx core assemblies
        // and the plugin's own neighbours. When resolution fails, the Try/Safe helpers return
        // null, and that code is then left unchanged.
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Paths.ManagedPath);
        resolver.AddSearchDirectory(Paths.BepInExAssemblyDirectory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));

        int shimmed = 0;
        int disabledPatches = 0;

        // InMemory loads the whole file, so the file is not held open, which lets it be
        // overwritten further down while the module is still in use.
        using (var module = ModuleDefinition.ReadModule(path, new ReaderParameters { AssemblyResolver = resolver, InMemory = true }))
        {
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody))
                {
                    shimmed += ShimMethod(module, method);
                    // This runs after ShimMethod, so it scans the instruction list that already
                    // contains any inserted default loads.
                    shimmed += ShimNetworkVariableReads(module, method);

                    if (DisableDeadPatch(type, method))
                    {
                        disabledPatches++;
                    }
                }
            }

            // An unchanged file is left untouched, and no backup is made for it.
            if (shimmed == 0 && disabledPatches == 0)
            {
                Log.LogInfo($"{Path.GetFileName(path)}: nothing to shim");
                return;
            }

            // The backup is only created once. On later runs the calls already resolve, so the
            // method returns early, and the backup keeps the file as it was before its first
            // rewrite.
            string backup = path + ".v81shim.backup";
            if (!File.Exists(backup))
            {
                File.Copy(path, backup);
            }

            // Writing to a temporary file first means an exception during Write happens before the
            // original plugin is touched.
            string tempPath = path + ".v81shim.tmp";
            module.Write(tempPath);
            File.Copy(tempPath, path, overwrite: true);
            File.Delete(tempPath);
        }

        Log.LogInfo($"{Path.GetFileName(path)}: retargeted {shimmed} call(s)/field read(s) to v81, disabled {disabledPatches} patch(es) with no v81 target");
    }

    // Plugins built against a newer game read some fields as NetworkVariable<T>.
    // Where v81 has no such field, a plain field of the same name and of type T
    // is read instead.
    private static int ShimNetworkVariableReads(ModuleDefinition module, MethodDefinition method)
    {
        int shimmed = 0;

        IList<Instruction> instructions = method.Body.Instructions;
        // The loop stops one instruction early because each match needs the instruction that
        // follows it.
        for (int i = 0; i + 1 < instructions.Count; i++)
        {
            if (instructions[i].OpCode != OpCodes.Ldfld || instructions[i].Operand is not FieldReference field)
            {
                continue;
            }

            // Cecil reports a module scope with ".dll" and an assembly reference without it;
            // stripping the suffix lets both compare equal to Assembly-CSharp.
            if (field.DeclaringType.Scope.Name.Replace(".dll", "") != "Assembly-CSharp")
            {
                continue;
            }

            if (field.FieldType is not GenericInstanceType variableType
                || variableType.ElementType.FullName != "Unity.Netcode.NetworkVariable`1")
            {
                continue;
            }

            // If the field still exists in the game assembly, the plugin already matches it and
            // the read is kept.
            if (TryResolveField(field) != null)
            {
                continue;
            }

            // Only a read through the `Value` getter can be rewritten; anything
            // else is left unchanged.
            Instruction next = instructions[i + 1];
            if (next.OpCode != OpCodes.Callvirt && next.OpCode != OpCodes.Call || next.Operand is not MethodReference getter || getter.Name != "get_Value")
            {
                Log.LogWarning($"{method.FullName}: {field.Name} is used other than as a read; left unchanged");
                continue;
            }

            // Replace with the plain field: name and value type both have to agree.
            FieldDefinition replacement = SafeResolve(field.DeclaringType)
                ?.Fields.FirstOrDefault(f => f.Name == field.Name
                    && f.FieldType.FullName == variableType.GenericArguments[0].FullName);

            if (replacement == null)
            {
                continue;
            }

            // Example: "ldfld NetworkVariable<int> X; callvirt get_Value" becomes "ldfld int32 X;
            // nop". Both forms leave the same int on the stack. Using nop instead of removing the
            // call keeps the instruction count, and any branch that targets that instruction,
            // valid.
            instructions[i].Operand = module.ImportReference(replacement);
            next.OpCode = OpCodes.Nop;
            next.Operand = null;
            shimmed++;
            Log.LogDebug($"{method.FullName}: {field.Name}.Value -> {field.Name}");
        }

        return shimmed;
    }

    private static FieldDefinition TryResolveField(FieldReference reference)
    {
        try
        {
            return reference.Resolve();
        }
        catch
        {
            return null;
        }
    }

    // A patch that names a member that does not exist in this game version
    // cannot be applied, so its Harmony attributes are stripped.
    //
    // Only (type, methodName) targets are disabled: patches with parameter
    // types or explicit MethodTypes stay untouched.
    private static bool DisableDeadPatch(TypeDefinition patchClass, MethodDefinition method)
    {
        // Only HarmonyLib attributes on the method itself are collected, and later removed;
        // attributes on the patch class stay.
        var patchAttributes = method.CustomAttributes
            .Where(a => a.AttributeType.Namespace == "HarmonyLib")
            .ToList();

        // A method that is patched only through class-level attributes is not considered.
        if (!patchAttributes.Any(a => a.AttributeType.Name == "HarmonyPatch"))
        {
            return false;
        }

        TypeReference targetType = null;
        string targetName = null;

        // The method's attributes are read first, then the patch class, then each enclosing type
        // outward. Because ??= keeps the first value found, a method-level value wins. Example:
        // [HarmonyPatch(typeof(A))] on the class plus [HarmonyPatch("Foo")] on the method gives
        // the target A.Foo.
        foreach (CustomAttribute attribute in method.CustomAttributes
            .Concat(EnclosingTypes(patchClass).SelectMany(t => t.CustomAttributes))
            .Where(a => a.AttributeType.Name == "HarmonyPatch"))
        {
            foreach (CustomAttributeArgument argument in attribute.ConstructorArguments)
            {
                if (argument.Value is TypeReference type)
                {
                    targetType ??= type;
                }
                else if (argument.Value is string name)
                {
                    targetName ??= name;
                }
                else if (argument.Type.Name == "MethodType" || argument.Value is CustomAttributeArgument[])
                {
                    return false;
                }
            }
        }

        if (targetType == null || targetName == null
            || targetType.Scope.Name.Replace(".dll", "") != "Assembly-CSharp")
        {
            return false;
        }

        TypeDefinition resolved = SafeResolve(targetType);
        if (resolved == null)
        {
            return false;
        }

        // Property patches remain valid too: Harmony resolves a property name
        // to its accessors at patch-apply time.
        for (TypeDefinition current = resolved; current != null; current = SafeResolve(current.BaseType))
        {
            if (current.Methods.Any(m => m.Name == targetName) || current.Properties.Any(p => p.Name == targetName))
            {
                return false;
            }
        }

        // This removes every HarmonyLib attribute on the method, not only HarmonyPatch.
        foreach (CustomAttribute attribute in patchAttributes)
        {
            method.CustomAttributes.Remove(attribute);
        }

        Log.LogInfo($"disabled patch {patchClass.FullName}.{method.Name}: {resolved.FullName}.{targetName} does not exist in this game version");
        return true;
    }

    /// <summary>
    /// Yields the type itself first, then each declaring type outward, until a top-level type is
    /// reached.
    /// </summary>
    private static IEnumerable<TypeDefinition> EnclosingTypes(TypeDefinition type)
    {
        for (TypeDefinition current = type; current != null; current = current.DeclaringType)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Returns null both when the method is not found and when resolution throws.
    /// </summary>
    private static MethodDefinition TryResolve(MethodReference reference)
    {
        try
        {
            return reference.Resolve();
        }
        catch
        {
            return null;
        }
    }

    // A call to a method that v81 lacks is retargeted to an overload of the
    // same name whose extra trailing parameters all have constant defaults;
    // those defaults are pushed before the call.
    private static int ShimMethod(ModuleDefinition module, MethodDefinition method)
    {
        int shimmed = 0;
        ILProcessor il = method.Body.GetILProcessor();

        // The list is copied because InsertBefore changes the instruction collection during the
        // loop.
        foreach (Instruction instruction in method.Body.Instructions.ToList())
        {
            if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
            {
                continue;
            }

            // A MethodDefinition operand is a call within this plugin's own module; only
            // references into Assembly-CSharp are candidates.
            if (instruction.Operand is not MethodReference target || target is MethodDefinition
                || target.DeclaringType.Scope.Name.Replace(".dll", "") != "Assembly-CSharp")
            {
                continue;
            }

            if (TryResolve(target) != null)
            {
                continue;
            }

            MethodDefinition replacement = FindAppendedOverload(target);
            if (replacement == null)
            {
                continue;
            }

            // A null result means some appended default cannot be loaded as a constant, and the
            // call is then left unchanged.
            List<Instruction> defaults = BuildDefaultLoads(il, replacement.Parameters.Skip(target.Parameters.Count));
            if (defaults == null)
            {
                continue;
            }

            // The loads are inserted in parameter order directly before the call, so they sit on
            // the stack after the original arguments. Example: Foo(int) retargeted to Foo(int,
            // bool = true, string = null) gets "ldc.i4.1; ldnull" before the call.
            foreach (Instruction load in defaults)
            {
                il.InsertBefore(instruction, load);
            }
            instruction.Operand = module.ImportReference(replacement);
            shimmed++;
            Log.LogDebug($"{method.FullName}: {target.Name} -> {replacement.Parameters.Count} params");
        }

        return shimmed;
    }

    /// <summary>
    /// The declaring type is searched first, then its base types. The first fitting overload, in
    /// declaration order, is returned.
    /// </summary>
    private static MethodDefinition FindAppendedOverload(MethodReference target)
    {
        TypeDefinition declaringType;
        try
        {
            declaringType = target.DeclaringType.Resolve();
        }
        catch
        {
            return null;
        }

        for (TypeDefinition current = declaringType; current != null; current = SafeResolve(current.BaseType))
        {
            foreach (MethodDefinition candidate in current.Methods)
            {
                if (candidate.Name != target.Name || candidate.HasThis != target.HasThis
                    || candidate.Parameters.Count <= target.Parameters.Count)
                {
                    continue;
                }

                // The index is in range because the candidate has more parameters than the target.
                // Types are compared by FullName.
                bool prefixMatches = target.Parameters
                    .Select((p, i) => p.ParameterType.FullName == candidate.Parameters[i].ParameterType.FullName)
                    .All(match => match);
                // Every appended parameter must carry a constant default; otherwise there is
                // nothing to push for it.
                if (!prefixMatches || !candidate.Parameters.Skip(target.Parameters.Count).All(p => p.HasConstant))
                {
                    continue;
                }

                return candidate;
            }
        }

        return null;
    }

    private static TypeDefinition SafeResolve(TypeReference reference)
    {
        try
        {
            return reference?.Resolve();
        }
        catch
        {
            return null;
        }
    }

    private static List<Instruction> BuildDefaultLoads(ILProcessor il, IEnumerable<ParameterDefinition> parameters)
    {
        var instructions = new List<Instruction>();

        foreach (ParameterDefinition parameter in parameters)
        {
            // The constant is null when the declared default is null.
            object value = parameter.Constant;

            switch (parameter.ParameterType.FullName)
            {
                case "System.Boolean":
                    // Any constant other than a boxed true loads false.
                    instructions.Add(il.Create((value is true) ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                    break;
                case "System.Int32":
                    instructions.Add(il.Create(OpCodes.Ldc_I4, value == null ? 0 : Convert.ToInt32(value)));
                    break;
                case "System.Single":
                    instructions.Add(il.Create(OpCodes.Ldc_R4, value == null ? 0f : Convert.ToSingle(value)));
                    break;
                case "System.String":
                    instructions.Add(value is string text ? il.Create(OpCodes.Ldstr, text) : il.Create(OpCodes.Ldnull));
                    break;
                default:
                    // Any other value type is accepted only if it resolves to an enum. Its default
                    // is loaded as a 32-bit integer, and a value type that is not an enum aborts
                    // the whole call.
                    if (parameter.ParameterType.IsValueType)
                    {
                        // Only enums are expected here; their constant default is the backing value.
                        if (SafeResolve(parameter.ParameterType)?.IsEnum == true)
                        {
                            instructions.Add(il.Create(OpCodes.Ldc_I4, value == null ? 0 : Convert.ToInt32(value)));
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // For reference types, only a null default can be expressed here; any
                        // other constant aborts.
                        if (value != null)
                        {
                            return null;
                        }
                        instructions.Add(il.Create(OpCodes.Ldnull));
                    }
                    break;
            }
        }

        return instructions;
    }
}
