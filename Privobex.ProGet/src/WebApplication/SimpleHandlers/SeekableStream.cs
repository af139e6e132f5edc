using System.IO.Compression;
using Privobex.IO;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal static class SeekableStream
{
    /// <summary>
    /// A zip entry's stream cannot seek, so its contents are copied into a temporary stream
    /// rewound to 0.
    /// </summary>
    public static Stream Create(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        var stream = new TemporaryStream(entry.Length);
        source.CopyTo(stream);
        stream.Position = 0;
        return stream;
    }
}
