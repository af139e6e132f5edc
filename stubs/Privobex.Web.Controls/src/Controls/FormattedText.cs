// Stand-in for the maker's web framework: text together with the format it is written in, and a
// value with a title.
namespace Privobex.Web.Controls;

public sealed class FormattedText
{
    public FormattedText() { }
    public FormattedText(string? text, TextFormat format)
    {
        this.Text = text;
        this.Format = format;
    }

    public string? Text { get; set; }
    public TextFormat Format { get; set; }

    public override string? ToString() => this.Text;
}

public enum TextFormat
{
    Text,
    PlainText,
    Plain,
    Preformatted,
    PreserveLinebreaks,
    Html,
    Markdown
}

public sealed class TitledItem<T>(string title, T value)
{
    public string Title { get; } = title;
    public T Item { get; } = value;
}
