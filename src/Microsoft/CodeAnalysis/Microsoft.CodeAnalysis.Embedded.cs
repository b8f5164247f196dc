/*
 * Declares a marker attribute, internal to this assembly, that flags compiler-support types as
 * embedded so their local definitions don't clash with same-named types elsewhere.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// AllowMultiple is false, so a target carries the marker at most once.
    /// </summary>
    [global::System.AttributeUsage (global::System.AttributeTargets.Assembly | global::System.AttributeTargets.Class | global::System.AttributeTargets.Delegate | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Struct, AllowMultiple = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
