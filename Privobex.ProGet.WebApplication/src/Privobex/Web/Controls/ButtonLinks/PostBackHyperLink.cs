/*
 * An anchor that posts the page back when clicked and then runs one server-side handler, either
 * the synchronous Click or the asynchronous ClickAsync. Rendering sets onclick to
 * AhValidation.TriggerPostBack with the event name 'click'. On postback, ProcessEventAsync checks
 * page validity when CausesValidation is set and then invokes the handler. The postback key is the
 * anchor's name attribute.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.ButtonLinks;

public class PostBackHyperLink : A, ISimpleEventProcessor, ISimplePostControl
{
    public PostBackHyperLink()
    {
    }
    public PostBackHyperLink(string text, Action click) : this()
    {
        if (click is null)
            throw new ArgumentNullException(nameof(click));

        this.InnerText = text;
        this.click = click;
    }
    public PostBackHyperLink(object text, Action click) : this()
    {
        if (click is null)
            throw new ArgumentNullException(nameof(click));

        // Non-string text is added as child content through AhControls.Add.
        AhControls.Add(this.Controls, text);
        this.click = click;
    }

    public PostBackHyperLink(string text, Func<Task> clickAsync) : this()
    {
        if (clickAsync is null)
            throw new ArgumentNullException(nameof(clickAsync));

        this.InnerText = text;
        this.clickAsync = clickAsync;
    }
    public PostBackHyperLink(object text, Func<Task> clickAsync) : this()
    {
        if (clickAsync is null)
            throw new ArgumentNullException(nameof(clickAsync));

        AhControls.Add(this.Controls, text);
        this.clickAsync = clickAsync;
    }

    private Action click;
    private Func<Task> clickAsync;

    public bool CausesValidation { get; set; } = true;
    public Action Click
    {
        get => this.click;
        set
        {
            // Any assignment throws once ClickAsync is set, even assigning null. The constructors
            // write the fields directly and skip this check.
            if (this.clickAsync != null) throw new InvalidOperationException("Cannot set both Click and ClickAsync.");
            this.click = value;
        }
    }
    public Func<Task> ClickAsync
    {
        get => this.clickAsync;
        set
        {
            if (this.click != null) throw new InvalidOperationException("Cannot set both Click and ClickAsync.");
            this.clickAsync = value;
        }
    }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"];
        set => this.Attributes["name"] = value;
    }
    /// <summary>
    /// The link posts no value and only raises its event.
    /// </summary>
    void ISimplePostControl.SetValues(string[] values)
    {
    }

    protected override void WriteHtml( SlimHtmlTextWriter writer )
    {
        // Replaces any onclick set earlier, on every render.
        this.Attributes["onclick"] = "AhValidation.TriggerPostBack(this, true, 'click');";
        base.WriteHtml( writer );
    }

    Task ISimpleEventProcessor.ProcessEventAsync( string eventName, string eventArgument )
    {
        if (this.CausesValidation)
        {
            // A null Page counts as invalid, so the handler is skipped without error. With
            // CausesValidation false, the handler runs regardless of validity.
            if (this.Page?.IsValid != true)
                return Task.CompletedTask;
        }

        // The validation check comes first, so an unexpected event name on an invalid page returns
        // without throwing.
        if (eventName != "click")
            throw new InvalidOperationException("Expected eventName to be \"click\".");

        // ClickAsync takes precedence, and its task is returned to the caller.
        if (this.ClickAsync != null)
            return this.ClickAsync();

        this.Click?.Invoke();
        return Task.CompletedTask;
    }
}
