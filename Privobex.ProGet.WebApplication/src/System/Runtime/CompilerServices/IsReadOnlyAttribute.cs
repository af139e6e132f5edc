/*
 * Declares an empty internal sealed attribute class with no members of its own.
 */
namespace System.Runtime.CompilerServices 
{ 
    internal sealed class IsReadOnlyAttribute : Attribute { } 
}
