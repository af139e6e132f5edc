// Stands in for Privobex.AH, the general helper class of the maker's core library.
using System.Security;

namespace Privobex;

public static class AH
{
    /// <summary>
    /// The first value that is neither null nor empty, or null when there is none.
    /// </summary>
    public static string? CoalesceString(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v));

    /// <summary>
    /// The returned string is read-only.
    /// </summary>
    public static SecureString CreateSecureString(string value)
    {
        var s = new SecureString();
        foreach (var c in value)
            s.AppendChar(c);

        s.MakeReadOnly();
        return s;
    }
}
