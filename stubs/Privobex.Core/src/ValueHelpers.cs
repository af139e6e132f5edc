// Stand-in for Privobex.ValueHelpers from the maker's core library: null-if and coalesce helpers.
namespace Privobex;

public static class ValueHelpers
{
    public static string? NullIf(string? value, string? nullValue) => AH.NullIf(value, nullValue);
    public static T? NullIf<T>(T? value, T nullValue) where T : struct => AH.NullIf(value, nullValue);
    public static string? CoalesceString(string? value, params string?[] values) => AH.CoalesceString(value, values);
}
