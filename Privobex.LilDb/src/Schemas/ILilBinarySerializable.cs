namespace Privobex.LilDb.Schemas;

/// <summary>
/// Contract for types that can be written to and read from a binary stream.
/// </summary>
/// <typeparam name="TSelf">The implementing type.</typeparam>
public interface ILilBinarySerializable<TSelf>
    where TSelf : ILilBinarySerializable<TSelf>
{
    /// <summary>
    /// bytesRead reports how far the value extended, so callers can read the next value after it.
    /// </summary>
    static abstract TSelf Read(ReadOnlySpan<byte> buffer, out int bytesRead);

    /// <summary>
    /// Tries to write the current data to the provided span.
    /// </summary>
    /// <param name="buffer">Buffer to write the data to.</param>
    /// <param name="bytesWritten">How many bytes were written to the buffer.</param>
    /// <returns>True if the data could be written to the buffer successfully.</returns>
    bool TryWrite(Span<byte> buffer, out int bytesWritten);
}
