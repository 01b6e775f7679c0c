/*
 * Defines three internal attribute types that hold a value and nothing else.
 * NullableContextAttribute keeps one byte, NullableAttribute keeps a byte array, and
 * RefSafetyRulesAttribute keeps an int, each in a public readonly field set by its constructor.
 * AttributeUsage limits where each may be placed, and none may be repeated or inherited.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
internal sealed class NullableContextAttribute : Attribute
{
    public readonly byte Flag;

    public NullableContextAttribute(byte x) { Flag = x; }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.GenericParameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    /// <summary>
    /// The single-byte form wraps its value in a one-element array, so readers of NullableFlags
    /// always get an array.
    /// </summary>
    public NullableAttribute(byte x) { NullableFlags = new byte[] { x }; }
    public NullableAttribute(byte[] x) { NullableFlags = x; }
}

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int x) { Version = x; }
}
