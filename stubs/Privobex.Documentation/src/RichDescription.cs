// Stand-in for the maker's documentation library: a short description made of text, highlighted
// text and page elements, written as plain text or as HTML.
using System.Net;
using System.Text;

namespace Privobex.Documentation;

/// <summary>
/// A description. Its content is strings, <see cref="Hilite"/> and <see cref="UnprocessedText"/>
/// parts, and any other object (such as a page element), which is written as its ToString()
/// (a page element's ToString() is its HTML).
/// </summary>
public sealed class RichDescription
{
    private readonly object?[] content;

    public RichDescription(params object?[] content) => this.content = content ?? [];

    /// <summary>
    /// The description as text: text parts as they are, other parts as their ToString().
    /// </summary>
    public override string ToString()
    {
        var text = new StringBuilder();
        foreach (var item in this.content)
            text.Append(item is Hilite h ? h.Text : item?.ToString());
        return text.ToString();
    }

    /// <summary>
    /// The description as HTML: text parts HTML-encoded, highlighted parts in a span of class
    /// "hilite", other parts as their ToString().
    /// </summary>
    public string ToHtml()
    {
        var html = new StringBuilder();
        foreach (var item in this.content)
        {
            html.Append(item switch
            {
                string s => WebUtility.HtmlEncode(s),
                Hilite h => "<span class=\"hilite\">" + WebUtility.HtmlEncode(h.Text) + "</span>",
                UnprocessedText u => WebUtility.HtmlEncode(u.Text),
                _ => item?.ToString()
            });
        }
        return html.ToString();
    }
}

/// <summary>
/// Text shown highlighted, such as a server name.
/// </summary>
public sealed class Hilite(string? text)
{
    public string Text { get; } = text ?? string.Empty;

    public override string ToString() => this.Text;
}

/// <summary>
/// Text taken as it is, not read for any markup.
/// </summary>
public sealed class UnprocessedText(string? text)
{
    public string Text { get; } = text ?? string.Empty;

    public override string ToString() => this.Text;
}
