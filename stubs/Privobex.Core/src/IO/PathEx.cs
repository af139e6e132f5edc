// Stands in for Privobex.IO.PathEx from the maker's core library: path helpers that work on both
// native paths and forward-slash paths (URLs, paths inside packages and asset feeds).
using System.Text;

namespace Privobex.IO;

public static class PathEx
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>
    /// Joins the parts with the native separator; see <see cref="Combine(char, string?[])"/>.
    /// </summary>
    public static string Combine(params string?[] parts) => Combine(Path.DirectorySeparatorChar, parts);
    /// <summary>
    /// Joins the non-empty parts with one separator between each; a leading separator of the first
    /// part is kept, a trailing one of the last part too.
    /// </summary>
    public static string Combine(char separator, params string?[] parts)
    {
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part))
                continue;

            if (sb.Length == 0)
            {
                sb.Append(part.TrimEnd(Separators));
                if (sb.Length == 0)
                    sb.Append(separator);
            }
            else
            {
                if (sb[^1] != separator)
                    sb.Append(separator);
                sb.Append(part.TrimStart(Separators).TrimEnd(Separators));
            }
        }

        if (parts.Length > 0 && parts[^1] is { Length: > 0 } last && Separators.Contains(last[^1]) && sb.Length > 0 && sb[^1] != separator)
            sb.Append(separator);

        return sb.ToString();
    }

    /// <summary>
    /// The text after the last / or \, or null for null.
    /// </summary>
    public static string? GetFileName(string? path)
    {
        if (path is null)
            return null;

        int index = path.LastIndexOfAny(Separators);
        return index < 0 ? path : path[(index + 1)..];
    }

    /// <summary>
    /// The text before the last / or \ (an empty string when there is none), or null for null.
    /// </summary>
    public static string? GetDirectoryName(string? path)
    {
        if (path is null)
            return null;

        int index = path.TrimEnd(Separators).LastIndexOfAny(Separators);
        return index < 0 ? string.Empty : index == 0 ? path[..1] : path[..index];
    }

    /// <summary>
    /// Uses the given separator throughout, without repeated separators, and resolves "." and "..".
    /// </summary>
    public static string MakeCanonical(string path, char separator)
    {
        var parts = new List<string>();
        foreach (var part in path.Split(Separators))
        {
            if (part == "..")
            {
                if (parts.Count > 0 && parts[^1].Length > 0)
                    parts.RemoveAt(parts.Count - 1);
            }
            else if (part != "." && (part.Length > 0 || parts.Count == 0))
            {
                parts.Add(part);
            }
        }

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Rooted on this system, or starting with a separator.
    /// </summary>
    public static bool IsPathRooted(string? path) => !string.IsNullOrEmpty(path) && (Path.IsPathRooted(path) || Separators.Contains(path[0]));
}
