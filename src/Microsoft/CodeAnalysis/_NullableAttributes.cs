/*
 * Declares internal attribute types under the Microsoft.CodeAnalysis and
 * System.Runtime.CompilerServices namespaces; EmbeddedAttribute carries no data, while the two
 * nullability attributes only store the byte flags given to their constructors.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal
        sealed class EmbeddedAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal
        sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte p)
        {
            // A single byte is wrapped in a one-element array, so NullableFlags has the same shape
            // whichever constructor is used.
            NullableFlags = new byte[] { p };
        }

        public NullableAttribute(byte[] p)
        {
            // The array reference is stored as given, not copied; a null argument leaves
            // NullableFlags null.
            NullableFlags = p;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal
        sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte p)
        {
            Flag = p;
        }
    }
}
