// Stand-in for the maker's web framework: validators a page runs when a form is posted back.

namespace Privobex.Web.Controls;

/// <summary>
/// A control that checks the posted form; when any shown validator fails, the page is not valid
/// (see SimplePageBase.IsValid) and the posting button does not run its action.
/// </summary>
public interface ISimpleValidator
{
    Task<ValidationResults> ValidateAsync();
}

/// <summary>
/// A check run on the server: shows its message as an error block when it fails, else nothing.
/// </summary>
public sealed class SimpleServerValidator : InfoBlock, ISimpleValidator
{
    private readonly Func<Task<ValidationResults>> validateAsync;
    private ValidationResults results = ValidationResults.Valid;

    public SimpleServerValidator(Func<ValidationResults> serverValidate)
        : this(() => Task.FromResult((serverValidate ?? throw new ArgumentNullException(nameof(serverValidate)))()))
    {
    }
    public SimpleServerValidator(Func<Task<ValidationResults>> serverValidateAsync)
        : base(InfoBlockType.Error)
    {
        this.validateAsync = serverValidateAsync ?? throw new ArgumentNullException(nameof(serverValidateAsync));
    }

    async Task<ValidationResults> ISimpleValidator.ValidateAsync() => this.results = await this.validateAsync().ConfigureAwait(false);

    protected override Task BeforeWriteHtmlAsync()
    {
        if (this.results.IsValid)
            this.Visible = false;
        else
            AhControls.Add(this.Controls, this.results.Message);

        return base.BeforeWriteHtmlAsync();
    }
}

/// <summary>
/// A form element that checks its posted value with ServerValidate (not run on an empty value
/// unless ServerValidateIfNullOrEmpty is set or the element is required; a null result passes); a
/// required element (its "required" attribute set) refuses an empty value that ServerValidate
/// passes. When the check fails, the element gets class "invalid" and the message is written after
/// it in a span of class "validation-message".
/// </summary>
public abstract class ServerValidatedElement : Element, ISimpleValidator
{
    private ValidationResults results = ValidationResults.Valid;

    protected ServerValidatedElement(string tagName) : base(tagName) { }

    /// <summary>
    /// The name the value is posted under (by default the element's ID).
    /// </summary>
    public string? FormName
    {
        get => this.Attributes["name"];
        set => this.Attributes["name"] = value;
    }
    public Func<string, ValidationResults>? ServerValidate { get; set; }
    public bool ServerValidateIfNullOrEmpty { get; set; }

    /// <summary>
    /// The value ServerValidate checks.
    /// </summary>
    protected abstract string? ValidatedValue { get; }

    Task<ValidationResults> ISimpleValidator.ValidateAsync()
    {
        var value = this.ValidatedValue ?? string.Empty;
        var required = this.Attributes["required"] != null;
        this.results = this.ServerValidate == null || (value.Length == 0 && !this.ServerValidateIfNullOrEmpty && !required) ? ValidationResults.Valid : this.ServerValidate(value) ?? ValidationResults.Valid;
        if (this.results.IsValid && required && value.Length == 0)
            this.results = new ValidationResults(false, "A value is required.");
        return Task.FromResult(this.results);
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.results.IsValid)
            this.Classes.Add("invalid");
        base.WriteHtml(writer);
        if (!this.results.IsValid && this.Visible)
        {
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "validation-message");
            writer.WriteEncodedText(this.results.Message ?? "Invalid value.");
            writer.WriteEndTag();
        }
    }
}
