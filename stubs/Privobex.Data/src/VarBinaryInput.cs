// Stand-in for the maker's database layer (Privobex.Data): a binary value sent as a
// VARBINARY(MAX) / bytea argument.

namespace Privobex.Data;

/// <summary>
/// Binary content passed to a stored procedure argument.
/// </summary>
public readonly struct VarBinaryInput(byte[]? bytes)
{
    public byte[]? Bytes { get; } = bytes;

    public static implicit operator VarBinaryInput(byte[]? bytes) => new(bytes);
    public static implicit operator byte[]?(VarBinaryInput input) => input.Bytes;

    /// <summary>
    /// Takes the stream's content from its current position to the end.
    /// </summary>
    public static implicit operator VarBinaryInput(Stream? stream)
    {
        if (stream is null)
            return default;

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return new(buffer.ToArray());
    }
}
