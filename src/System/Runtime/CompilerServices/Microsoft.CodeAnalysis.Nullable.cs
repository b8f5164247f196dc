/*
 * Defines the two attributes the C# compiler uses to record nullable reference annotations in
 * metadata. Both are internal and marked embedded, so the assembly carries its own copies.
 * NullableAttribute records the states of a single type use. NullableContextAttribute sets a
 * default state for everything inside a type or method. The constructors store nothing, since the
 * compiler reads the arguments straight from the attribute metadata.
 */
namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue | global::System.AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NullableAttribute : global::System.Attribute
    {
        /// <summary>
        /// Used when every position in the annotated type shares one state.
        /// </summary>
        public NullableAttribute (byte flag) { }
        /// <summary>
        /// One entry per position in the type, in order, such as each generic argument, when the
        /// states differ.
        /// </summary>
        public NullableAttribute (byte[] flags) { }
    }

    [global::Microsoft.CodeAnalysis.Embedded]
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Method | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NullableContextAttribute : global::System.Attribute
    {
        /// <summary>
        /// Sets the state for members inside the target that carry no NullableAttribute of their
        /// own.
        /// </summary>
        public NullableContextAttribute (byte flag) { }
    }
}
