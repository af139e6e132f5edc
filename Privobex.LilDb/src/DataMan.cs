/*
 * Reads and creates database files that start with a fixed header: a 16-byte identifier GUID, an
 * 8-byte creation tick count, a 32-byte SHA-256 hash and a 4-byte format version. The static
 * factories return either a reader that maps an existing file or a writer over a new file or
 * stream. GetDatabaseInfo reads only the header fields.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace Privobex.LilDb;
 
/// <summary>
/// Provides a flexible data management system for reading and writing structured binary data.
/// </summary>
public abstract class DataMan : IDisposable
{
    /// <summary>
    /// Marks a stream as a database file: the writer emits it as the first 16 bytes, and both
    /// header readers check it.
    /// </summary>
    private protected static readonly Guid LilDbId = new("9c573b8b-b9fb-4a3d-ad36-bb1886883068");
    private protected DataMan()
    {
    }

    public static DataReaderMan OpenRead(string fileName, LilDbOpenOptions options = LilDbOpenOptions.None)
    {
        return new DataReaderMan(fileName, options);
    }

    public static DataWriterMan Create(string fileName)
    {
        return new DataWriterMan(File.Create(fileName), false);
    }

    public static DataWriterMan Create(Stream stream, bool leaveOpen = false)
    {
        return new DataWriterMan(stream, leaveOpen);
    }

    public static DatabaseFileInfo? GetDatabaseInfo(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Reads from the stream's current position. A short stream, a read error or a wrong
        // identifier yields null instead of throwing.
        try
        {
            Span<byte> buffer = stackalloc byte[32];

            stream.ReadExactly(buffer[..16]);
            if (new Guid(buffer[..16]) != LilDbId)
                return null; // not an LilDb file

            stream.ReadExactly(buffer[..8]);
            // The ticks are taken as UTC, so Created always has a zero offset.
            var created = new DateTimeOffset(BinaryPrimitives.ReadInt64LittleEndian(buffer), TimeSpan.Zero);

            stream.ReadExactly(buffer);
            var hash = ImmutableArray.Create<byte>(buffer);

            stream.ReadExactly(buffer[..4]);
            var version = BinaryPrimitives.ReadInt32LittleEndian(buffer);

            return new DatabaseFileInfo
            {
                IntegrityHash = hash,
                Created = created,
                FormatVersion = version
            };
        }
        catch
        {
            return null;
        }
    }

    public static DatabaseFileInfo? GetDatabaseInfo(string fileName)
    {
        // A null or empty name throws before the try, but a missing or unreadable file returns
        // null.
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        try
        {
            using var file = File.OpenRead(fileName);
            return GetDatabaseInfo(file);
        }
        catch
        {
            return null;
        }
    }

    public virtual void Dispose()
    {
    }
}
