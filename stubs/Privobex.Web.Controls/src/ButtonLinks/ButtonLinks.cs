// Stand-in for the maker's web framework: links drawn as buttons, and buttons that post the page
// back, open and close modal pages, or open a popup window.
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls.ButtonLinks;

/// <summary>
/// A link drawn as a button: classes "button", its color in lower case, and "solid" or "hollow".
/// </summary>
public class ButtonLink : A
{
    public ButtonLink() { }
    public ButtonLink(string? href, params object?[] content) : base(href, content) { }

    public ButtonColor? Color { get; set; }
    public bool Solid { get; set; }
    public bool Hollow { get; set; }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Classes.Insert(0, "button");
        if (this.Color != null)
            this.Classes.Add(this.Color.Value.ToString().ToLowerInvariant());
        if (this.Solid)
            this.Classes.Add("solid");
        if (this.Hollow)
            this.Classes.Add("hollow");
        base.WriteHtml(writer);
    }
}

public enum ButtonColor
{
    Normal, Primary, Secondary, Tertiary, Feature, SpecialAlt, Priority1, Priority2, Blue, Cyan, Teal, Green, DarkGreen, Yellow, Gold, Orange,
    Red, LightRed, DarkRed, Danger, Error, Warning, Warn, Purple, Gray, Light, NeutralLight, Dimmed
}

/// <summary>
/// A button that posts the page back and runs Click (or ClickAsync) on the server; unless
/// CausesValidation is turned off, only when the page is valid.
/// </summary>
public class PostBackButtonLink : ButtonLink, ISimpleEventProcessor, ISimplePostControl
{
    public PostBackButtonLink() => this.Href = "#";
    public PostBackButtonLink(object? text, Action onClick) : this()
    {
        AhControls.Add(this.Controls, text);
        this.Click = onClick ?? throw new ArgumentNullException(nameof(onClick));
    }
    public PostBackButtonLink(object? text, Func<Task> onClick) : this()
    {
        AhControls.Add(this.Controls, text);
        this.ClickAsync = onClick ?? throw new ArgumentNullException(nameof(onClick));
    }

    public Action? Click { get; set; }
    public Func<Task>? ClickAsync { get; set; }
    public bool CausesValidation { get; set; } = true;

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values)
    {
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Attributes["onclick"] = "return AhValidation.TriggerPostBack(this, " + (this.CausesValidation ? "true" : "false") + ", 'click');";
        base.WriteHtml(writer);
    }

    Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument)
    {
        if (eventName != "click")
            throw new InvalidOperationException("Expected eventName to be \"click\".");
        if (this.CausesValidation && this.Page?.IsValid == false)
            return Task.CompletedTask;

        if (this.ClickAsync != null)
            return this.ClickAsync();

        this.Click?.Invoke();
        return Task.CompletedTask;
    }
}

/// <summary>
/// A link that opens a page as a modal page: a plain link to it, marked with data attributes for
/// the dialog script.
/// </summary>
public class OpenModalButtonLink : ButtonLink
{
    public OpenModalButtonLink() => AhControls.ToModalLink(this);
    public OpenModalButtonLink(string? href, params object?[] content) : base(href, content) => AhControls.ToModalLink(this);

    public bool RefreshOnClose
    {
        get => this.Attributes["data-modal-refresh"] != null;
        set => this.Attributes["data-modal-refresh"] = value ? "true" : null;
    }
    /// <summary>
    /// The control of the page beneath to render again when the modal page closes.
    /// </summary>
    public SimplePageControl? UpdateOnClose
    {
        get => this.updateOnClose;
        set
        {
            this.updateOnClose = value;
            if (value != null)
                this.ToModalLink(value);
        }
    }
    private SimplePageControl? updateOnClose;
}

/// <summary>
/// A button that opens its link in a new popup window instead of the current page.
/// </summary>
public class PopupButtonLink : ButtonLink
{
    public PopupButtonLink() => this.Attributes["onclick"] = "window.open(this.href, '_blank', 'popup'); return false;";
}

/// <summary>
/// The button that closes a modal page without doing anything ("Cancel"); with TriggerRefresh
/// the window beneath is reloaded.
/// </summary>
public class CloseModalButtonLink : ButtonLink
{
    public CloseModalButtonLink() : this("Cancel") { }
    public CloseModalButtonLink(string text) : base("#", text) => this.Color = ButtonColor.Gray;

    public bool TriggerRefresh { get; set; }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Attributes["onclick"] = SimplePageBase.GetCloseModalScript(this.TriggerRefresh, null, null) + "return false;";
        base.WriteHtml(writer);
    }
}
