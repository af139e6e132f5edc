using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Reads Debian control-file syntax (also used by Release files, Packages indexes, dpkg status,
/// CRAN DESCRIPTION/PACKAGES and APK indexes): "Field: value" lines, continuation lines starting
/// with a space or tab, and stanzas separated by blank lines.
/// </summary>
public static class DebianControlHelper
{
    public static ReadOnlySpan<byte> PackageField => "Package:"u8;
    public static ReadOnlySpan<byte> VersionField => "Version:"u8;

    /// <summary>
    /// Reads the first stanza of the text into a field/value map. A continuation line is added to
    /// the value after a '\n', without its leading space; a first line with no value (as in a
    /// Release file's hash lists) leaves the value starting with '\n'.
    /// </summary>
    public static Dictionary<string, string> Read(TextReader reader)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? field = null;
        StringBuilder? value = null;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (field != null || result.Count > 0)
                    break;
                continue;
            }

            if (line[0] is ' ' or '\t')
            {
                value?.Append('\n').Append(line.AsSpan(1).TrimEnd());
                continue;
            }

            if (field != null)
                result[field] = value!.ToString();

            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                field = null;
                value = null;
                continue;
            }

            field = line[..colon].Trim();
            value = new StringBuilder(line.AsSpan(colon + 1).Trim().ToString());
        }

        if (field != null)
            result[field] = value!.ToString();

        return result;
    }
    public static Dictionary<string, string> Read(ReadOnlyMemory<byte> data)
    {
        using var reader = new StringReader(Encoding.UTF8.GetString(data.Span));
        return Read(reader);
    }

    /// <summary>
    /// Splits a stream into stanzas, each returned with the line break of its last line but
    /// without the blank separator line. The stream is read in blocks of the given size.
    /// </summary>
    public static IEnumerable<ReadOnlyMemory<byte>> GetStanzas(Stream stream, int bufferSize)
    {
        var buffer = new byte[bufferSize];
        var stanza = new MemoryStream();
        var line = new MemoryStream();
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                byte b = buffer[i];
                line.WriteByte(b);
                if (b != (byte)'\n')
                    continue;

                if (IsBlank(line))
                {
                    if (stanza.Length > 0)
                    {
                        yield return stanza.ToArray();
                        stanza.SetLength(0);
                    }
                }
                else
                {
                    line.Position = 0;
                    line.CopyTo(stanza);
                }
                line.SetLength(0);
            }
        }

        if (!IsBlank(line))
        {
            line.Position = 0;
            line.CopyTo(stanza);
        }
        if (stanza.Length > 0)
            yield return stanza.ToArray();

        static bool IsBlank(MemoryStream line) => line.GetBuffer().AsSpan(0, (int)line.Length).Trim(" \t\r\n"u8).IsEmpty;
    }

    /// <summary>
    /// Finds the line that starts with the field name (given with its colon, matched exactly) and
    /// returns the rest of that line, trimmed.
    /// </summary>
    public static bool TryFindField(ReadOnlySpan<byte> stanza, ReadOnlySpan<byte> field, [NotNullWhen(true)] out string? value)
    {
        while (!stanza.IsEmpty)
        {
            int end = stanza.IndexOf((byte)'\n');
            var line = end >= 0 ? stanza[..end] : stanza;
            if (line.StartsWith(field))
            {
                value = Encoding.UTF8.GetString(line[field.Length..].Trim(" \t\r"u8));
                return true;
            }

            stanza = end >= 0 ? stanza[(end + 1)..] : [];
        }

        value = null;
        return false;
    }
}
