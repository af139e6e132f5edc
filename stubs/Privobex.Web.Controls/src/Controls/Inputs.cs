// Stand-in for the maker's web framework: form inputs whose values are posted back to the page.
namespace Privobex.Web.Controls;

/// <summary>
/// An input element of the given type; after a postback it holds the posted value.
/// </summary>
public abstract class AhInputBase : Element, ISimplePostControl
{
    protected AhInputBase(string type) : base("input") => this.Attributes["type"] = type;

    public string? Value
    {
        get => this.Attributes["value"];
        set => this.Attributes["value"] = value;
    }
    public string? Placeholder
    {
        get => this.Attributes["placeholder"];
        set => this.Attributes["placeholder"] = value;
    }
    public bool Required
    {
        get => this.Attributes["required"] != null;
        set => this.Attributes["required"] = value ? "required" : null;
    }
    public bool Disabled
    {
        get => this.Attributes["disabled"] != null;
        set => this.Attributes["disabled"] = value ? "disabled" : null;
    }
    public bool ReadOnly
    {
        get => this.Attributes["readonly"] != null;
        set => this.Attributes["readonly"] = value ? "readonly" : null;
    }
    public int? MaxLength
    {
        get => int.TryParse(this.Attributes["maxlength"], out var n) ? n : null;
        set => this.Attributes["maxlength"] = value?.ToString();
    }
    /// <summary>
    /// Unless set, the browser is asked not to fill the input in itself.
    /// </summary>
    public bool AllowBrowserAutoComplete
    {
        get => this.Attributes["autocomplete"] == null;
        set => this.Attributes["autocomplete"] = value ? null : "off";
    }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values) => this.SetValue(values.FirstOrDefault() ?? string.Empty);

    protected virtual void SetValue(string value) => this.Value = value;
}

public class AhTextInput : AhInputBase
{
    public AhTextInput() : base("text") => this.AllowBrowserAutoComplete = false;

    /// <summary>
    /// The kind of value the browser accepts: numbers are entered in a number input (whole
    /// numbers with step 1, positive ones from 0 up).
    /// </summary>
    public ValidationType? Type
    {
        get => this.type;
        set
        {
            this.type = value;
            var number = value != null;
            this.Attributes["type"] = number ? "number" : "text";
            this.Attributes["step"] = value is ValidationType.Float or ValidationType.Number ? "any" : number ? "1" : null;
            this.Attributes["min"] = value is ValidationType.PositiveInteger or ValidationType.IntegerPositive or ValidationType.WholeNumber ? "0" : null;
        }
    }
    private ValidationType? type;

    /// <summary>
    /// Values the browser offers as the user types.
    /// </summary>
    public IEnumerable<string>? AutoCompleteValues { get; set; }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        var values = this.AutoCompleteValues?.ToList();
        if (values == null || values.Count == 0 || !this.Visible)
        {
            base.WriteHtml(writer);
            return;
        }

        var listId = this.ID + "-values";
        this.Attributes["list"] = listId;
        base.WriteHtml(writer);
        writer.WriteStartTag("datalist");
        writer.WriteAttribute("id", listId);
        foreach (var value in values)
        {
            writer.WriteStartTag("option");
            writer.WriteAttribute("value", value);
            writer.WriteEndTag();
        }
        writer.WriteEndTag();
    }
}

public class AhHiddenInput : AhInputBase
{
    public AhHiddenInput() : base("hidden") { }
}

/// <summary>
/// A password input; the posted password is never written back into the page.
/// </summary>
public class AhPasswordInput : AhInputBase
{
    public AhPasswordInput() : base("password") => this.AllowBrowserAutoComplete = false;

    public string? Password { get; set; }
    public string? PasswordValue => this.Password;

    protected override void SetValue(string value) => this.Password = value;
}

/// <summary>
/// A checkbox with its label; after a postback it is checked only if it was posted.
/// </summary>
public class AhCheckboxInput : AhInputBase, ISimplePostProcessor
{
    public AhCheckboxInput() : base("checkbox") => this.Attributes["value"] = "true";
    public AhCheckboxInput(string? labelText) : this() => this.LabelText = labelText;

    public string? LabelText { get; set; }
    public bool Checked
    {
        get => this.Attributes["checked"] != null;
        set => this.Attributes["checked"] = value ? "checked" : null;
    }

    void ISimplePostProcessor.ProcessPost(System.Collections.Specialized.NameValueCollection form) => this.Checked = false;
    protected override void SetValue(string value) => this.Checked = true;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        base.WriteHtml(writer);
        if (!string.IsNullOrEmpty(this.LabelText))
        {
            writer.WriteStartTag("label");
            writer.WriteAttribute("for", this.ID);
            writer.WriteEncodedText(this.LabelText);
            writer.WriteEndTag();
        }
    }
}

/// <summary>
/// A multi-line text input; after a postback it holds the posted text.
/// </summary>
public class AhTextArea : Element, ISimplePostControl
{
    public AhTextArea() : base("textarea") { }

    public string? Value { get; set; }
    public string? Placeholder
    {
        get => this.Attributes["placeholder"];
        set => this.Attributes["placeholder"] = value;
    }
    public bool Required
    {
        get => this.Attributes["required"] != null;
        set => this.Attributes["required"] = value ? "required" : null;
    }
    public bool ReadOnly
    {
        get => this.Attributes["readonly"] != null;
        set => this.Attributes["readonly"] = value ? "readonly" : null;
    }
    public int? Rows
    {
        get => int.TryParse(this.Attributes["rows"], out var n) ? n : null;
        set => this.Attributes["rows"] = value?.ToString();
    }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values) => this.Value = values.FirstOrDefault();

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        // A newline right after the start tag is dropped by browsers, so one is written to keep a
        // value that starts with a newline.
        writer.Write('\n');
        writer.WriteEncodedText(this.Value);
    }
}

/// <summary>
/// The kind of value a text input takes.
/// </summary>
public enum ValidationType
{
    Number,
    Float,
    Integer,
    Int,
    WholeNumber,
    PositiveInteger,
    IntegerPositive
}
