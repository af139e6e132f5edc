namespace Privobex.LilDb;

/// <summary>
/// Represents a generic data row that can be read and written by a `LilDb` storage/indexing system.
/// </summary>
/// <typeparam name="TSelf">Type of this row.</typeparam>
public interface ILilDataRow<TSelf>
    where TSelf : ILilDataRow<TSelf>
{
    /// <summary>
    /// Builds a row from the bytes that a prior TryGetBytes call wrote; buffer must hold exactly
    /// one row.
    /// </summary>
    static abstract TSelf Read(ReadOnlySpan<byte> buffer);

    /// <summary>
    /// Tries to write the current data to the provided span.
    /// </summary>
    /// <param name="buffer">Buffer to write the data to.</param>
    /// <param name="length">Will be the length of data written to the buffer.</param>
    /// <returns>True if the data could be written to the buffer successfully.</returns>
    bool TryGetBytes(Span<byte> buffer, out int length);
}
