/*
 * Renders one pick-list entry as an li holding a link that wraps an optional icon, heading and
 * description. The entry either navigates through Href or posts back. When Click or ClickAsync is
 * set, WriteHtml adds an onclick script that triggers a postback named click, and the page routes
 * it to ProcessEventAsync. Setters reject mixing Href with a handler and reject setting both
 * handler kinds. The no-desc class is kept in step with whether a description is present.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout;

/// <summary>
/// Represents an item of the <see cref="PickList2"/> control.
/// </summary>
public class PickListItem2 : Li, ISimpleEventProcessor, ISimplePostControl
{
    private readonly A a = new();
    private readonly H3 h3 = new();
    /// <summary>
    /// The paragraph and image start hidden and appear only when a non-null value is assigned.
    /// </summary>
    private readonly P p = new() { Visible = false };
    private readonly Img img = new() { Visible = false };
    private Action click;
    private Func<Task> clickAsync;

    /// <summary>
    /// Initializes a new instance of the <see cref="PickListItem2"/> class.
    /// </summary>
    public PickListItem2()
    {
        // Starts in the no-description state; the Description setter removes the class once text
        // is given.
        this.Classes.Add("no-desc");
        this.a.Controls.Add(this.img, this.h3, this.p);
        this.Controls.Add(this.a);
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="PickListItem2"/> class.
    /// </summary>
    public PickListItem2(string href, string heading, string description, string iconUrl = null)
        : this()
    {
        this.Href = href;
        this.Heading = heading;
        this.Description = description;
        this.IconUrl = iconUrl;
    }

    public string Href
    {
        get => this.a.Href;
        set
        {
            if (this.click != null || this.clickAsync != null)
                throw new InvalidOperationException("Cannot set both Click or ClickAsync and Href.");

            this.a.Href = value;
        }
    }
    public string Heading
    {
        get => this.h3.InnerText;
        set
        {
            this.h3.InnerText = value;
            // A null heading hides the h3 instead of rendering an empty one.
            this.h3.Visible = value != null;
        }
    }
    public string Description
    {
        get => this.p.InnerText;
        set
        {
            this.p.InnerText = value;
            this.p.Visible = value != null;
            // Example: assigning "Free text" shows the p and drops no-desc; assigning null hides
            // it and adds no-desc back.
            if (value != null)
                this.Classes.Remove("no-desc");
            else
                this.Classes.Add("no-desc");
        }
    }
    public string IconUrl
    {
        get => this.img.Src;
        set
        {
            this.img.Src = value;
            this.img.Visible = value != null;
        }
    }
    public bool NavigateParent
    {
        // _top makes the browser open the link in the topmost browsing context, leaving any frame.
        get => this.a.Target == "_top";
        set => this.a.Target = value ? "_top" : null;
    }

    /// <summary>
    /// Takes a tuple because a plain three-string signature would win overload resolution for
    /// three-argument calls meant for the public href constructor. The handler constructors chain
    /// here and assign their handler field directly, bypassing the property checks, and Href stays
    /// unset.
    /// </summary>
    private PickListItem2((string heading, string description, string iconUrl) args)
        : this()
    {
        this.Heading = args.heading;
        this.Description = args.description;
        this.IconUrl = args.iconUrl;
    }
    public PickListItem2(string heading, string description, Action click)
        : this((heading, description, null))
    {
        this.click = click;
    }
    public PickListItem2(string heading, string description, Func<Task> clickAsync)
        : this((heading, description, null))
    {
        this.clickAsync = clickAsync;
    }
    public PickListItem2(string heading, string description, string iconUrl, Action click)
        : this((heading, description, iconUrl))
    {
        this.click = click;
    }
    public PickListItem2(string heading, string description, string iconUrl, Func<Task> clickAsync)
        : this((heading, description, iconUrl))
    {
        this.clickAsync = clickAsync;
    }

    public Action Click
    {
        get => this.click;
        set
        {
            // Fails once Href has a non-null value, and also when ClickAsync is already set, so at
            // most one action is configured through the properties.
            if (this.Href != null)
                throw new InvalidOperationException("Cannot set both Href and Click.");
            if (this.clickAsync != null)
                throw new InvalidOperationException("Cannot set both Click and ClickAsync.");

            this.click = value;
        }
    }
    public Func<Task> ClickAsync
    {
        get => this.clickAsync;
        set
        {
            if (this.Href != null)
                throw new InvalidOperationException("Cannot set both Href and ClickAsync.");
            if (this.click != null)
                throw new InvalidOperationException("Cannot set both Click and ClickAsync.");

            this.clickAsync = value;
        }
    }
    /// <summary>
    /// The post key is stored as the anchor's name attribute.
    /// </summary>
    string ISimplePostControl.Key
    {
        get => this.a.Attributes["name"];
        set => this.a.Attributes["name"] = value;
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (this.click != null || this.clickAsync != null)
        {
            // Only entries with a handler get the postback script; entries with only an href
            // render a plain link.
            this.a.Attributes["onclick"] = "AhValidation.TriggerBlockedPostBack(this, true, 'click');";
        }
        base.WriteHtml(writer);
    }

    Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument)
    {
        if (eventName != "click")
            throw new InvalidOperationException("Expected eventName to be \"click\".");

        // ClickAsync takes precedence. Click runs synchronously only when no async handler is set,
        // and with neither set the event completes without effect.
        if (this.ClickAsync is not null)
        {
            return this.ClickAsync();
        }
        else
        {
            this.Click?.Invoke();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Posted values are ignored; this entry reacts only to the click event.
    /// </summary>
    void ISimplePostControl.SetValues(string[] values)
    {
    }
}
