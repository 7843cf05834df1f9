/*
 * Declares an empty internal attribute, allowed once on any target.
 */
using System;
namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : Attribute { }
}
