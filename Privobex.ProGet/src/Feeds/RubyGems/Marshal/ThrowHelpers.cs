/*
 * Provides a throw helper that is never inlined and is marked DoesNotReturn, so flow analysis
 * treats each call to it as the end of the path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Privobex.ProGet.Feeds.RubyGems.Marshal;

internal static class ThrowHelpers
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    [DoesNotReturn]
    public static void ThrowIndexOutOfRangeException() => throw new IndexOutOfRangeException();
}
