using System.IO;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Passes everything through to the inner stream but leaves it open when disposed.
/// </summary>
internal sealed class UndisposableStream(Stream stream) : OffsetStream(stream, 0)
{
    protected override void Dispose(bool disposing)
    {
    }
}
