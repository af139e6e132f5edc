using System;
using System.IO;

#nullable enable

namespace Privobex.Agents.Readers;

internal static class BlockReaderExtensions
{
    /// <summary>
    /// Fills the whole buffer; throws EndOfStreamException if the stream ends first.
    /// </summary>
    public static void ReadBlock(this Stream stream, Span<byte> buffer) => stream.ReadExactly(buffer);
}
