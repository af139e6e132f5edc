/*
 * Holds the header fields read from a database file; only this assembly can set them.
 */
using System.Collections.Immutable;

namespace Privobex.LilDb;

public sealed class DatabaseFileInfo
{
    public ImmutableArray<byte> IntegrityHash { get; internal init; }
    public DateTimeOffset Created { get; internal init; }
    public int FormatVersion { get; internal init; }
}
