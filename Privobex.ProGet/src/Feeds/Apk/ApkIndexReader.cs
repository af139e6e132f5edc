/*
 * Splits an apk index stream into package entries and reads the name, version and architecture of
 * each. Read drives the loop. TryReadPackageEntry collects bytes up to a blank line (two newlines
 * in a row) or the end of the stream. TryReadInfo then walks that entry with ReadLine and matches
 * the "P:", "V:" and "A:" prefixes. Packages are yielded lazily, so the stream is read only as the
 * caller enumerates.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.Feeds.Apk;

internal static class ApkIndexReader
{
    /// <summary>Name field: P:zlib</summary>
    public static ReadOnlySpan<byte> NameField => "P:"u8;

    /// <summary>Version field: V:1.2.13-r3</summary>
    public static ReadOnlySpan<byte> VersionField => "V:"u8;

    /// <summary>Architecture field: A:x86_64</summary>
    public static ReadOnlySpan<byte> ArchField => "A:"u8;

    /// <summary>
    /// Each package keeps the raw entry bytes alongside the parsed fields. For example,
    /// "P:zlib\nV:1.2.13-r3\nA:x86_64" gives name "zlib", version "1.2.13-r3" and arch "x86_64".
    /// </summary>
    public static IEnumerable<IndexedApkConnectorPackage> Read(Stream stream)
    {
        while (TryReadPackageEntry(stream, out var entry) && TryReadInfo(entry, out var name, out var versionString, out var arch))
            yield return new IndexedApkConnectorPackage(name, PackageVersion<ApkVersion>.Parse(versionString, null), arch, entry);
    }

    /// <summary>
    /// Scans lines until all three fields are set, the entry is used up or an empty line appears,
    /// and decodes the text after the two-byte prefix as UTF-8. Success needs only name and
    /// version, so arch may stay null.
    /// </summary>
    private static bool TryReadInfo(ReadOnlySpan<byte> entry, [NotNullWhen(true)] out string? name, [NotNullWhen(true)] out string? version, out string? arch)
    {
        name = null;
        version = null;
        arch = null;

        while (!entry.IsEmpty && (name == null || version == null || arch == null))
        {
            // split into lines without copying by taking string span and eating off lines until we find the end-of-package
            var line = ReadLine(ref entry);
            if (line.IsEmpty)
                break;

            if (line.StartsWith(NameField))
                name = PrivobexLib.UTF8Encoding.GetString(line.Slice(2));
            else if (line.StartsWith(VersionField))
                version = PrivobexLib.UTF8Encoding.GetString(line[2..]);
            else if (line.StartsWith(ArchField))
                arch = PrivobexLib.UTF8Encoding.GetString(line[2..]);
        }

        return name != null && version != null;
    }

    private static bool TryReadPackageEntry(Stream stream, [NotNullWhen(true)] out byte[]? entryBytes)
    {
        // prevByte holds the last byte read, so a second newline in a row ends the entry; -1 means
        // nothing has been read yet.
        int prevByte = -1;
        int pos = 0;

        // The pool may hand back a larger array than asked for, so the growth check uses the
        // buffer's actual Length.
        var buffer = ArrayPool<byte>.Shared.Rent(1024);

        try
        {
            while (true)
            {
                int b = stream.ReadByte();

                // The second newline of the pair is not stored; the first one is, and Trim removes
                // it together with any other leading or trailing newlines.
                if (b == -1 || (b == (byte)'\n' && prevByte == (byte)'\n'))
                {
                    // pos of 0 means the stream ended before any byte was read, which is how Read
                    // learns there are no more entries.
                    if (pos > 0)
                    {
                        var entrySpan = buffer.AsSpan(0, pos).Trim((byte)'\n');

                        // A fresh array is needed because the pooled buffer goes back to the pool
                        // in finally and may be handed out again.
                        entryBytes = new byte[entrySpan.Length];
                        entrySpan.CopyTo(entryBytes);
                        return true;
                    }
                    else
                    {
                        entryBytes = null;
                        return false;
                    }
                }

                // grow if buffer needs it
                if (pos >= buffer.Length)
                {
                    // Doubling, for example from 1024 to 2048 bytes, keeps copying linear in the
                    // entry size; the old buffer is returned only after its bytes are copied.
                    var bufferNext = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    buffer.AsSpan(0, pos).CopyTo(bufferNext);

                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = bufferNext;
                }

                buffer[pos++] = (byte)b;
                prevByte = b;
            }
        }
        finally
        {
            // Returns whichever buffer is current, since growth reassigns buffer and has already
            // returned the older one.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns the bytes before the next '\n', without the newline, and moves source past it. When
    /// no newline is left, the rest is the line and source becomes empty, so "A\nB" gives "A" and
    /// then "B".
    /// </summary>
    internal static ReadOnlySpan<byte> ReadLine(ref ReadOnlySpan<byte> source)
    {
        if (source.IsEmpty)
            return [];

        int index = source.IndexOf((byte)'\n');

        if (index < 0)
        {
            var line = source;
            source = [];

            return line;
        }
        else
        {
            var line = source[..index];
            source = source[(index + 1)..];

            return line;
        }
    }
}
