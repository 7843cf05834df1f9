/*
 * Declares an empty internal attribute, allowed once on any target.
 */
using System;
namespace System.Runtime.CompilerServices {
    internal sealed class IsReadOnlyAttribute : Attribute { }
}
