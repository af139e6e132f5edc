// Stand-in for the maker's web framework: a text box for code (JSON, markdown, ...), which a
// client-side editor may take over.
namespace Privobex.Web.Controls;

/// <summary>
/// A textarea of class "code-editor" holding Text; after a postback Text holds the posted text.
/// The editor settings are written as data attributes (data-mode, data-dark-mode,
/// data-line-numbers, data-highlight-active-line, data-wrap-lines), the size as its style.
/// </summary>
public class SimpleCodeEditor : Element, ISimplePostControl
{
    public SimpleCodeEditor() : base("textarea") { }

    public string? Text { get; set; }
    public string? Mode { get; set; }
    public CssUnit? Width { get; set; }
    public CssUnit? Height { get; set; }
    public bool ReadOnly { get; set; }
    public bool DarkMode { get; set; }
    public bool ShowLineNumbers { get; set; }
    public bool HighlightActiveLine { get; set; }
    public bool WrapLines { get; set; }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values)
    {
        if (!this.ReadOnly)
            this.Text = values.FirstOrDefault();
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Classes.Insert(0, "code-editor");
        this.Attributes["readonly"] = this.ReadOnly ? "readonly" : null;
        this.Attributes["data-mode"] = this.Mode;
        this.Attributes["data-dark-mode"] = this.DarkMode ? "true" : null;
        this.Attributes["data-line-numbers"] = this.ShowLineNumbers ? "true" : null;
        this.Attributes["data-highlight-active-line"] = this.HighlightActiveLine ? "true" : null;
        this.Attributes["data-wrap-lines"] = this.WrapLines ? "true" : null;
        var size = (this.Width != null ? "width:" + this.Width + ";" : null) + (this.Height != null ? "height:" + this.Height + ";" : null);
        if (size.Length > 0)
            this.Style = size + this.Style;
        base.WriteHtml(writer);
    }

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        // A newline right after the start tag is dropped by browsers, so one is written to keep a
        // text that starts with a newline.
        writer.Write('\n');
        writer.WriteEncodedText(this.Text);
    }
}
