// Stand-in for the maker's web framework: a labelled form field.
namespace Privobex.Web.Controls;

/// <summary>
/// A form field: the label (with HelpText under it) beside the field's controls.
/// </summary>
public class SlimFormField : Element
{
    private readonly object? label;

    public SlimFormField(object? label, params object?[] content) : base("div")
    {
        this.label = label;
        this.Class = "slim-form-field";
        AhControls.Add(this.Controls, content);
    }

    /// <summary>
    /// Text (or a control) shown under the label.
    /// </summary>
    public object? HelpText { get; set; }
    public string? Category
    {
        get => this.Attributes["data-category"];
        set => this.Attributes["data-category"] = value;
    }

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        writer.WriteStartTag("div");
        writer.WriteAttribute("class", "label");
        writer.WriteStartTag("label");
        ((ISimpleControl)new SimplePageControl(this.label)).WriteHtml(writer);
        writer.WriteEndTag();
        if (this.HelpText != null)
        {
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "help-text");
            ((ISimpleControl)new SimplePageControl(this.HelpText)).WriteHtml(writer);
            writer.WriteEndTag();
        }
        writer.WriteEndTag();

        writer.WriteStartTag("div");
        writer.WriteAttribute("class", "field");
        base.WriteInnerHtml(writer);
        writer.WriteEndTag();
    }
}
