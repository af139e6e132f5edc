/*
 * A TextReader over a StringBuilder's contents that keeps its own cursor, so text built in memory
 * can be read without first turning the whole builder into a string. Reads see the builder as it
 * is at call time. Reset rewinds the cursor so the same text can be read again.
 */
using System.Text;

namespace Privobex.ProGet.Feeds.Rpm;

internal sealed class StringBuilderReader(StringBuilder sb) : TextReader
{
    private int pos = 0;

    public void Reset() => this.pos = 0;

    public override int Peek()
    {
        if (this.pos >= sb.Length)
            return -1;
        return sb[this.pos];
    }

    public override int Read()
    {
        if (this.pos >= sb.Length)
            return -1;
        return sb[this.pos++];
    }

    public override int Read(Span<char> buffer)
    {
        // Copies at most what remains after the cursor, which is zero once the end has been
        // reached.
        var count = Math.Min(buffer.Length, sb.Length - this.pos);
        sb.CopyTo(this.pos, buffer, count);
        this.pos += count;
        return count;
    }

    public override int Read(char[] buffer, int index, int count)
    {
        return this.Read(buffer.AsSpan(index, count));
    }

    public override int ReadBlock(Span<char> buffer) => this.Read(buffer);
    public override int ReadBlock(char[] buffer, int index, int count) => this.Read(buffer, index, count);

    public override string ReadToEnd()
    {
        string result = sb.ToString(this.pos, sb.Length - this.pos);
        this.pos = sb.Length;
        return result;
    }
    public override string? ReadLine()
    {
        if (this.pos >= sb.Length)
            return null;

        // If there is no newline, the line runs to the end of the builder.
        int count = sb.Length - this.pos;
        for (int i = this.pos; i < sb.Length; i++)
        {
            if (sb[i] == '\n')
            {
                count = i - this.pos;
                break;
            }
        }

        var startPos = this.pos;
        // The cursor also moves past the newline. A CRLF's '\r' is consumed but trimmed from the
        // result. Example: "ab\r\nc" returns "ab", then "c", then null.
        this.pos += count + 1;
        if (count > 0 && sb[startPos + count - 1] == '\r')
            count--;

        return sb.ToString(startPos, count);
    }
}
