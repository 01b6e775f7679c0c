/*
 * An empty, sealed internal attribute that holds no data and only marks what it is applied to.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
