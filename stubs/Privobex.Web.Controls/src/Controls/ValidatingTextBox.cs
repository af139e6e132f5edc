// Stand-in for the maker's web framework: the text box and checkbox the property editors are
// written on, and the composite control that renders only its children.
namespace Privobex.Web.Controls;

/// <summary>
/// How a ValidatingTextBox is drawn: one line, several lines, or a password box.
/// </summary>
public enum TextBoxMode
{
    SingleLine,
    MultiLine,
    Password
}

/// <summary>
/// The kind of value a ValidatingTextBox takes; Integer draws a number box.
/// </summary>
public enum ValidationDataType
{
    String,
    Integer
}

/// <summary>
/// A text box (an input, or a textarea in MultiLine mode); after a postback it holds the posted
/// text. DefaultText is shown in the empty box. A password box never writes its text into the page.
/// </summary>
public class ValidatingTextBox : ServerValidatedElement, ISimplePostControl
{
    public ValidatingTextBox() : base("input") { }

    public string? Text { get; set; }
    public TextBoxMode TextMode { get; set; }
    public ValidationDataType Type { get; set; }
    public int Rows { get; set; }
    public string? DefaultText { get; set; }
    public bool Required { get; set; }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values) => this.Text = values.FirstOrDefault();
    protected override string? ValidatedValue => this.Text;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        var multiLine = this.TextMode == TextBoxMode.MultiLine;
        writer.WriteStartTag(multiLine ? "textarea" : "input");
        writer.WriteAttribute("id", this.ID);
        writer.WriteAttribute("name", ((ISimplePostControl)this).Key);
        writer.WriteAttribute("class", this.Class);
        writer.WriteAttribute("placeholder", this.DefaultText);
        writer.WriteAttribute("required", this.Required ? "required" : null);
        if (multiLine)
        {
            writer.WriteAttribute("rows", this.Rows > 0 ? this.Rows.ToString() : null);
            // A newline right after the start tag is dropped by browsers.
            writer.Write('\n');
            writer.WriteEncodedText(this.Text);
        }
        else
        {
            writer.WriteAttribute("type", this.TextMode == TextBoxMode.Password ? "password" : this.Type == ValidationDataType.Integer ? "number" : "text");
            writer.WriteAttribute("value", this.TextMode == TextBoxMode.Password ? null : this.Text);
        }
        writer.WriteEndTag();
    }
}

/// <summary>
/// A checkbox whose Text is its label.
/// </summary>
public class SimpleCheckBox : AhCheckboxInput
{
    public string? Text
    {
        get => this.LabelText;
        set => this.LabelText = value;
    }
}

/// <summary>
/// A control that writes only its children, with no element of its own.
/// </summary>
public class SimpleVirtualCompositeControl : SimplePageControl
{
}
