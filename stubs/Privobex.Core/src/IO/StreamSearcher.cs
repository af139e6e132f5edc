// Stands in for Privobex.IO.StreamSearcher from the maker's core library: finds a byte sequence in
// a stream.
namespace Privobex.IO;

public sealed class StreamSearcher(byte[] pattern)
{
    /// <summary>
    /// Reads on from the stream's position until the pattern has been read and returns the position
    /// where it starts, leaving the stream just after it; -1 (at the end of the stream) when absent.
    /// </summary>
    public long FindNext(Stream stream)
    {
        // Knuth-Morris-Pratt, so a partial match that fails never needs bytes read again.
        var fail = new int[pattern.Length];
        for (int i = 1, k = 0; i < pattern.Length; i++)
        {
            while (k > 0 && pattern[i] != pattern[k])
                k = fail[k - 1];
            if (pattern[i] == pattern[k])
                k++;
            fail[i] = k;
        }

        long read = 0;
        long start = stream.CanSeek ? stream.Position : 0;
        int matched = 0;
        int b;
        while ((b = stream.ReadByte()) >= 0)
        {
            read++;
            while (matched > 0 && b != pattern[matched])
                matched = fail[matched - 1];
            if (b == pattern[matched])
                matched++;
            if (matched == pattern.Length)
                return start + read - pattern.Length;
        }

        return -1;
    }
}
