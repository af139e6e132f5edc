// Stands in for the zip entry helpers of the maker's core library (Privobex.IO).
using System.IO.Compression;

namespace Privobex.IO;

public static class ZipArchiveEntryExtensions
{
    /// <summary>
    /// The entry's path with forward slashes, as written by tools on any system.
    /// </summary>
    public static string NormalizedFullName(this ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');

    /// <summary>
    /// Directory entries are the ones whose path ends with a slash.
    /// </summary>
    public static bool IsDirectory(this ZipArchiveEntry entry) => entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
}
