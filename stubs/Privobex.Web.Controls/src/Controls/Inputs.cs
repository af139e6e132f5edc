// Stand-in for the maker's web framework: form inputs whose values are posted back to the page.
using System.Security;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls;

/// <summary>
/// An input element of the given type; after a postback it holds the posted value.
/// </summary>
public abstract class AhInputBase : ServerValidatedElement, ISimplePostControl
{
    protected AhInputBase(string type) : base("input") => this.Attributes["type"] = type;

    /// <summary>
    /// Empty, not null, while unset (an input not shown is not posted).
    /// </summary>
    public string? Value
    {
        get => this.Attributes["value"] ?? string.Empty;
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
    public string? ToolTip
    {
        get => this.Attributes["title"];
        set => this.Attributes["title"] = value;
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
    protected override string? ValidatedValue => this.Value;
}

public class AhTextInput : AhInputBase, IControlDataProvider
{
    public AhTextInput() : base("text") => this.AllowBrowserAutoComplete = false;

    /// <summary>
    /// The width of the box in pixels.
    /// </summary>
    public int? Width
    {
        get;
        set
        {
            field = value;
            this.Style = value == null ? null : $"width: {value}px";
        }
    }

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
    /// The smallest number the browser accepts.
    /// </summary>
    public int? Minimum
    {
        get => int.TryParse(this.Attributes["min"], out var n) ? n : null;
        set => this.Attributes["min"] = value?.ToString();
    }
    /// <summary>
    /// The regular expression the whole value must match in the browser, which shows
    /// ValueValidationMessage (unless a ToolTip is set) when it does not.
    /// </summary>
    public string? Pattern
    {
        get => this.Attributes["pattern"];
        set => this.Attributes["pattern"] = value;
    }
    public string? ValueValidationMessage { get; set; }

    /// <summary>
    /// Values the browser offers as the user types.
    /// </summary>
    public IEnumerable<string>? AutoCompleteValues { get; set; }
    /// <summary>
    /// Gives the values offered for the text typed so far: the browser asks for them again as the
    /// text changes (the page answers with the list as JSON).
    /// </summary>
    public Func<string, AhHttpContext, IAsyncEnumerable<string>>? GetAutoCompleteValues { get; set; }

    async Task<string> IControlDataProvider.GetDataJsonAsync(AhHttpContext context, string term)
    {
        var values = this.GetAutoCompleteValues != null ? await this.GetAutoCompleteValues(term, context).ToListAsync(context.CancellationToken).ConfigureAwait(false) : [];
        return JavaScript.ToJson(values);
    }

    protected override async Task BeforeWriteHtmlAsync()
    {
        if (this.GetAutoCompleteValues != null && this.AutoCompleteValues == null)
            this.AutoCompleteValues = await this.GetAutoCompleteValues(this.Value ?? string.Empty, AhHttpContext.Current!).ToListAsync().ConfigureAwait(false);
        await base.BeforeWriteHtmlAsync().ConfigureAwait(false);
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // Browsers add the title to their message for a value that does not match.
        this.Attributes["title"] ??= this.ValueValidationMessage;
        var values = this.AutoCompleteValues?.ToList();
        if (values == null || (values.Count == 0 && this.GetAutoCompleteValues == null) || !this.Visible)
        {
            base.WriteHtml(writer);
            return;
        }

        var listId = this.ID + "-values";
        this.Attributes["list"] = listId;
        if (this.GetAutoCompleteValues != null)
        {
            // Refills the list with the values the page gives for the text typed.
            this.Attributes["oninput"] = "var l=document.getElementById(" + JavaScript.ToJson(listId) + ");fetch(" + JavaScript.ToJson(PageFree.SimplePageBase.GetControlDataUrl(AhHttpContext.Current!, this.ID!)) + "+'&" + PageFree.SimplePageBase.ControlDataTermField + "='+encodeURIComponent(this.value)).then(function(r){return r.json();}).then(function(v){l.innerHTML='';v.forEach(function(s){var o=document.createElement('option');o.value=s;l.appendChild(o);});});";
        }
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

    /// <summary>
    /// The name the value is posted under.
    /// </summary>
    public string? Key
    {
        get => this.Attributes["name"];
        set => this.Attributes["name"] = value;
    }
}

/// <summary>
/// A password input; the posted password is never written back into the page.
/// </summary>
public class AhPasswordInput : AhInputBase
{
    public AhPasswordInput() : base("password") => this.AllowBrowserAutoComplete = false;

    public SecureString? Password
    {
        get => this.PasswordValue is null ? null : AH.CreateSecureString(this.PasswordValue);
        set => this.PasswordValue = value.Unprotect();
    }
    public string? PasswordValue { get; set; }

    protected override void SetValue(string value) => this.PasswordValue = value;
    protected override string? ValidatedValue => this.PasswordValue;
}

/// <summary>
/// A checkbox with its label; after a postback it is checked only if it was posted.
/// </summary>
public class AhCheckboxInput : AhInputBase, ISimplePostProcessor
{
    public AhCheckboxInput() : base("checkbox") => this.Attributes["value"] = "true";
    public AhCheckboxInput(string? labelText) : this() => this.LabelText = labelText;

    public string? LabelText { get; set; }
    /// <summary>
    /// Attributes of the label element.
    /// </summary>
    public AttributeCollection LabelAttributes { get; } = new();
    public string? Label
    {
        get => this.LabelText;
        set => this.LabelText = value;
    }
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
            writer.WriteAttributes(this.LabelAttributes);
            writer.WriteEncodedText(this.LabelText);
            writer.WriteEndTag();
        }
    }
}

/// <summary>
/// A multi-line text input; after a postback it holds the posted text.
/// </summary>
public class AhTextArea : ServerValidatedElement, ISimplePostControl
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
    protected override string? ValidatedValue => this.Value;

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        // A newline right after the start tag is dropped by browsers, so one is written to keep a
        // value that starts with a newline.
        writer.Write('\n');
        writer.WriteEncodedText(this.Value);
    }
}
