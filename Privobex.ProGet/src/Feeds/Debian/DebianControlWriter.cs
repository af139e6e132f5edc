namespace Privobex.ProGet.Feeds.Debian;

/// <summary>
/// Writes Debian control paragraphs ("Field: value" lines; later lines of a value are indented by
/// one space, and an empty line inside a value is written as " ."), each followed by a blank line.
/// </summary>
public sealed class DebianControlWriter : IDisposable
{
    private readonly StreamWriter writer;

    public DebianControlWriter(Stream stream)
    {
        this.writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n" };
    }

    /// <summary>
    /// The paragraph as UTF-8 bytes, without the blank line that separates paragraphs.
    /// </summary>
    public static byte[] ConvertParagraph(IEnumerable<KeyValuePair<string, string>> fields)
    {
        using var buffer = new MemoryStream();
        using (var writer = new DebianControlWriter(buffer))
        {
            writer.WriteFields(fields);
        }
        return buffer.ToArray();
    }

    public void WriteParagraph(IEnumerable<KeyValuePair<string, string>> fields)
    {
        this.WriteFields(fields);
        this.writer.WriteLine();
    }

    public void Dispose() => this.writer.Dispose();

    private void WriteFields(IEnumerable<KeyValuePair<string, string>> fields)
    {
        foreach (var (name, value) in fields)
        {
            var lines = (value ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            this.writer.Write(name);
            this.writer.Write(':');
            if (lines[0].Length > 0)
            {
                this.writer.Write(' ');
                this.writer.Write(lines[0]);
            }
            this.writer.WriteLine();

            foreach (var line in lines.Skip(1))
            {
                this.writer.Write(' ');
                this.writer.WriteLine(line.Trim().Length == 0 ? "." : line);
            }
        }
    }
}
