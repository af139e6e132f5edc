// Stand-in for the maker's web framework: the writer controls render their HTML through.
using System.Net;
using System.Text;

namespace Privobex.Web;

/// <summary>
/// Writes HTML to a text writer. WriteStartTag opens a tag whose attributes follow; the start tag
/// is closed by the first content written after it. WriteEndTag closes the most recent open tag
/// (void elements such as br and input get no end tag).
/// </summary>
public class SlimHtmlTextWriter : TextWriter
{
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase) { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr" };

    private readonly TextWriter writer;
    private readonly Stack<string> openTags = new();
    private bool startTagOpen;

    public SlimHtmlTextWriter(TextWriter writer) => this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public override Encoding Encoding => this.writer.Encoding;
    /// <summary>
    /// Kept for callers that turn formatting off around preformatted text; this writer never adds
    /// whitespace of its own.
    /// </summary>
    public bool DisableFormatting { get; set; }

    public void WriteStartTag(string tagName)
    {
        this.CloseStartTag();
        this.writer.Write('<');
        this.writer.Write(tagName);
        this.openTags.Push(tagName);
        this.startTagOpen = true;
    }
    /// <summary>
    /// Writes an attribute of the tag just opened; a null value writes nothing.
    /// </summary>
    public void WriteAttribute(string name, string? value)
    {
        if (!this.startTagOpen)
            throw new InvalidOperationException("Attributes can only be written right after WriteStartTag.");
        if (value == null)
            return;

        this.writer.Write(' ');
        this.writer.Write(name);
        this.writer.Write("=\"");
        this.writer.Write(WebUtility.HtmlEncode(value));
        this.writer.Write('"');
    }
    public void WriteAttributes(IEnumerable<KeyValuePair<string, string?>> attributes)
    {
        foreach (var a in attributes)
            this.WriteAttribute(a.Key, a.Value);
    }
    public void WriteEndTag()
    {
        var tagName = this.openTags.Pop();
        if (this.startTagOpen)
        {
            this.startTagOpen = false;
            if (VoidElements.Contains(tagName))
            {
                this.writer.Write(" />");
                return;
            }
            this.writer.Write('>');
        }
        else if (VoidElements.Contains(tagName))
        {
            return;
        }

        this.writer.Write("</");
        this.writer.Write(tagName);
        this.writer.Write('>');
    }
    /// <summary>
    /// Writes text, HTML-encoded.
    /// </summary>
    public void WriteEncodedText(string? text) => this.Write(WebUtility.HtmlEncode(text));

    public override void Write(char value)
    {
        this.CloseStartTag();
        this.writer.Write(value);
    }
    public override void Write(string? value)
    {
        this.CloseStartTag();
        this.writer.Write(value);
    }
    public override void Write(char[] buffer, int index, int count)
    {
        this.CloseStartTag();
        this.writer.Write(buffer, index, count);
    }
    public override void Flush() => this.writer.Flush();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            this.writer.Dispose();
        base.Dispose(disposing);
    }

    private void CloseStartTag()
    {
        if (this.startTagOpen)
        {
            this.startTagOpen = false;
            this.writer.Write('>');
        }
    }
}
