// Stand-in for the maker's web framework: controls that write text or raw HTML.
namespace Privobex.Web.Controls;

/// <summary>
/// HTML written exactly as given (HTML-encoded when <c>encode</c> is set).
/// </summary>
public sealed class LiteralHtml(string? html, bool encode = false) : SimplePageControl
{
    public string? Text { get; set; } = html;

    public static explicit operator LiteralHtml(string? html) => new(html);

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (this.Visible)
            writer.Write(encode ? System.Net.WebUtility.HtmlEncode(this.Text) : this.Text);
    }
}

/// <summary>
/// Text, written HTML-encoded.
/// </summary>
public sealed class LiteralText(string? text) : SimplePageControl
{
    public string? Text { get; set; } = text;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (this.Visible)
            writer.WriteEncodedText(this.Text);
    }
}
