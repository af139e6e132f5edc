// Stands in for Privobex.IO.Utf8JsonStreamReader from the maker's core library: a Utf8JsonReader
// over a stream, refilling its pooled buffer as it reads, for JSON documents too large to load
// whole.
using System.Buffers;
using System.Text.Json;

namespace Privobex.IO;

public ref struct Utf8JsonStreamReader
{
    private readonly Stream stream;
    private byte[] buffer;
    private int length;
    private bool finalBlock;
    private Utf8JsonReader reader;
    // Where the current token starts in the buffer, and the reader state just before it, so the
    // token can be read again after the buffer is compacted.
    private int tokenOffset;
    private JsonReaderState tokenState;

    public Utf8JsonStreamReader(Stream stream, int bufferSize = 64 * 1024)
    {
        this.stream = stream;
        this.buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        this.Refill(0, default);
    }

    public readonly JsonTokenType TokenType => this.reader.TokenType;
    public readonly int CurrentDepth => this.reader.CurrentDepth;

    /// <summary>
    /// Moves to the next token; false at the end of the document.
    /// </summary>
    public bool Read()
    {
        while (true)
        {
            var state = this.reader.CurrentState;
            int offset = (int)this.reader.BytesConsumed;
            if (this.reader.Read())
            {
                this.tokenState = state;
                this.tokenOffset = offset;
                return true;
            }

            if (this.finalBlock)
                return false;

            this.Refill(offset, state);
        }
    }

    public void ReadAndEnsure()
    {
        if (!this.Read())
            throw new JsonException("Unexpected end of JSON data.");
    }
    public void ReadAndEnsureType(JsonTokenType type)
    {
        this.ReadAndEnsure();
        this.EnsureType(type);
    }
    public readonly void EnsureType(JsonTokenType type)
    {
        if (this.reader.TokenType != type)
            throw new JsonException($"Expected {type} but found {this.reader.TokenType}.");
    }

    /// <summary>
    /// On a property name, passes over its value; on the start of an object or array, moves to its end.
    /// </summary>
    public void Skip()
    {
        if (this.reader.TokenType == JsonTokenType.PropertyName)
            this.ReadAndEnsure();

        if (this.reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
        {
            int depth = this.reader.CurrentDepth;
            do
            {
                this.ReadAndEnsure();
            }
            while (!(this.reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray && this.reader.CurrentDepth == depth));
        }
    }

    /// <summary>
    /// The value at the reader (or of the property at the reader) as an element; the reader is left
    /// on its last token.
    /// </summary>
    public JsonElement ParseValue()
    {
        if (this.reader.TokenType == JsonTokenType.PropertyName)
            this.ReadAndEnsure();

        this.BufferCurrentValue();
        return JsonElement.ParseValue(ref this.reader);
    }

    /// <summary>
    /// Writes the unescaped bytes of the string value at the reader (or of the property at the
    /// reader) to the writer.
    /// </summary>
    public void ReadChunkedStringValue(IBufferWriter<byte> writer)
    {
        if (this.reader.TokenType == JsonTokenType.PropertyName)
            this.ReadAndEnsure();

        this.EnsureType(JsonTokenType.String);
        var span = writer.GetSpan(this.reader.HasValueSequence ? checked((int)this.reader.ValueSequence.Length) : this.reader.ValueSpan.Length);
        int written = this.reader.CopyString(span);
        writer.Advance(written);
    }

    public readonly bool ValueTextEquals(ReadOnlySpan<byte> utf8Text) => this.reader.ValueTextEquals(utf8Text);
    public readonly bool ValueTextEquals(string text) => this.reader.ValueTextEquals(text);
    public readonly string? GetString() => this.reader.GetString();
    public readonly bool GetBoolean() => this.reader.GetBoolean();
    public readonly int GetInt32() => this.reader.GetInt32();
    public readonly long GetInt64() => this.reader.GetInt64();
    public readonly decimal GetDecimal() => this.reader.GetDecimal();
    public readonly DateTime GetDateTime() => this.reader.GetDateTime();
    public readonly byte[] GetBytesFromBase64() => this.reader.GetBytesFromBase64();

    /// <summary>
    /// Returns the buffer to the pool; the stream is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (this.buffer.Length > 0)
            ArrayPool<byte>.Shared.Return(this.buffer);

        this.buffer = [];
        this.length = 0;
    }

    /// <summary>
    /// Reads more data until the whole object or array that starts at the reader is in the buffer.
    /// </summary>
    private void BufferCurrentValue()
    {
        if (this.reader.TokenType is not (JsonTokenType.StartObject or JsonTokenType.StartArray))
            return;

        while (true)
        {
            var copy = this.reader;
            if (copy.TrySkip())
                return;

            if (this.finalBlock)
                throw new JsonException("Unexpected end of JSON data.");

            // Keep the start token in the buffer and read it again after refilling.
            var state = this.tokenState;
            this.Refill(this.tokenOffset, state);
            this.tokenOffset = 0;
            this.reader.Read();
        }
    }

    /// <summary>
    /// Drops the bytes before keepFrom, reads more (growing the buffer when it is full) and starts
    /// a reader over the buffer in the given state.
    /// </summary>
    private void Refill(int keepFrom, JsonReaderState state)
    {
        int kept = this.length - keepFrom;
        this.buffer.AsSpan(keepFrom, kept).CopyTo(this.buffer);
        this.length = kept;
        if (this.length == this.buffer.Length)
        {
            var larger = ArrayPool<byte>.Shared.Rent(this.buffer.Length * 2);
            this.buffer.AsSpan(0, this.length).CopyTo(larger);
            ArrayPool<byte>.Shared.Return(this.buffer);
            this.buffer = larger;
        }

        while (this.length < this.buffer.Length)
        {
            int n = this.stream.Read(this.buffer, this.length, this.buffer.Length - this.length);
            if (n == 0)
            {
                this.finalBlock = true;
                break;
            }

            this.length += n;
        }

        this.reader = new Utf8JsonReader(this.buffer.AsSpan(0, this.length), this.finalBlock, state);
    }
}
