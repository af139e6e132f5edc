// Stand-in for the maker's web framework: the layout containers pages are built from.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout;

/// <summary>
/// The main area of a page: a div of class "content-container" around a div of class "content".
/// </summary>
public class ContentContainer : Div
{
    public ContentContainer() => this.Class = "content";
    public ContentContainer(params object?[] content) : base(content) => this.Class = "content";

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        writer.WriteStartTag("div");
        writer.WriteAttribute("class", "content-container");
        base.WriteHtml(writer);
        writer.WriteEndTag();
    }
}

/// <summary>
/// The banner at the top of a page. Content that is not a banner section goes into one as the
/// page heading.
/// </summary>
public class Banner : Div
{
    public Banner(params object?[] content)
    {
        this.Class = "banner";
        if (content.Length > 0 && content.All(c => c is BannerSection))
            AhControls.Add(this.Controls, content);
        else
            this.Controls.Add(new BannerSection(new H1(content)));
    }
}

/// <summary>
/// One part of a banner: a label followed by its content.
/// </summary>
public class BannerSection : Div
{
    public BannerSection(params object?[] content) : base(content) => this.Class = "banner-section";
}

/// <summary>
/// A titled part of a page: the heading, then the content.
/// </summary>
public class TitledContainer : Div
{
    public TitledContainer(object? title, params object?[] content)
    {
        this.Class = "titled-container";
        this.Heading = title as TitledContainerHeading ?? new TitledContainerHeading(title);
        this.Controls.Add(this.Heading);
        AhControls.Add(this.Controls, content);
    }

    public TitledContainerHeading Heading { get; }
}

/// <summary>
/// The heading of a titled container, with controls (such as links) beside the title.
/// </summary>
public class TitledContainerHeading : Div
{
    public TitledContainerHeading(object? title, params object?[] content)
    {
        this.Class = "titled-container-heading";
        this.Controls.Add(new H2(title));
        AhControls.Add(this.Controls, content);
    }
}

/// <summary>
/// The row of buttons under a form.
/// </summary>
public class ActionButtonContainer : Div
{
    public ActionButtonContainer() => this.Class = "action-button-container";
    public ActionButtonContainer(params object?[] content) : base(content) => this.Class = "action-button-container";
}

public class LeftAlignedButtonContainer : Div
{
    public LeftAlignedButtonContainer(params object?[] content) : base(content) => this.Class = "action-button-container left-aligned";
}

/// <summary>
/// A row of buttons laid out as a flex box, for buttons inside page content.
/// </summary>
public class FlexActionButtonContainer : Div
{
    public FlexActionButtonContainer(params object?[] content) : base(content) => this.Class = "action-button-container flex";
}

/// <summary>
/// Buttons within a line of text; Small makes them smaller.
/// </summary>
public class InlineButtonContainer : Span
{
    public InlineButtonContainer(params object?[] content) : base(content) => this.Class = "inline-button-container";

    public bool Small
    {
        get => this.Classes.Contains("small");
        set
        {
            if (value)
                this.Classes.Add("small");
            else
                this.Classes.Remove("small");
        }
    }
}

/// <summary>
/// Two columns side by side; content given goes to the left and right column in turn.
/// </summary>
public class TwoColumnContainer : Div
{
    public TwoColumnContainer(object? lhs = null, object? rhs = null)
    {
        this.Class = "two-column-container";
        this.Left = new Div(lhs) { Class = "left-column" };
        this.Right = new Div(rhs) { Class = "right-column" };
        this.Controls.Add(this.Left, this.Right);
    }

    public Div Left { get; }
    public Div Right { get; }
}

/// <summary>
/// The heading of a page's content.
/// </summary>
public class PageHeading : H1
{
    public new string? Title
    {
        get => this.InnerText;
        set => this.InnerText = value;
    }
}
