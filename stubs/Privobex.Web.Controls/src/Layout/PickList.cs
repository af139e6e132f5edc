// Stand-in for the maker's web framework: lists of choices, breadcrumbs and button groups.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout;

/// <summary>
/// A list of large links, each with a heading, a description and an optional icon.
/// </summary>
public class PickList : Ul
{
    public PickList(params object?[] items) : base(items) => this.Class = "pick-list";
}

public class PickListItem : Li
{
    public PickListItem(string? url, object? text, object? description, string? iconUrl = null)
    {
        this.Controls.Add(new A(url, new Img(iconUrl) { Visible = iconUrl != null }, new H3(text), new P(description) { Visible = description != null }));
    }
}

/// <summary>
/// The path to the current page: links given as (text, URL) pairs, written with a collection
/// initializer (<c>{ { "Feeds", url } }</c>) or as tuples.
/// </summary>
public class Breadcrumb : Ul, System.Collections.IEnumerable
{
    public Breadcrumb() => this.Class = "breadcrumb";
    public Breadcrumb(params Tuple<string, string>[] links) : this()
    {
        foreach (var link in links)
            this.Add(link.Item1, link.Item2);
    }

    /// <summary>
    /// Adds a link and returns the breadcrumb, so links can be chained.
    /// </summary>
    public Breadcrumb Add(object? text, string? url)
    {
        this.Controls.Add(new Li(string.IsNullOrEmpty(url) ? text : new A(url, text)));
        return this;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.Controls.GetEnumerator();
}

/// <summary>
/// A button with a menu: the first shown link is the button, the others are listed under it.
/// </summary>
public class MultiButtonLink : Div
{
    public MultiButtonLink(params object?[] links) : base(links) => this.Class = "multi-button";

    public void AddLink(ISimpleControl link) => this.Controls.Add(link);

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        var links = this.Controls.Where(c => c is not SimplePageControl p || p.Visible).ToList();
        if (links.Count == 0)
            return;

        if (links[0] is Element first)
            first.Classes.Add("button");
        links[0].WriteHtml(writer);
        if (links.Count == 1)
            return;

        writer.WriteStartTag("ul");
        writer.WriteAttribute("class", "multi-button-menu");
        foreach (var link in links.Skip(1))
        {
            writer.WriteStartTag("li");
            link.WriteHtml(writer);
            writer.WriteEndTag();
        }
        writer.WriteEndTag();
    }
}

/// <summary>
/// Tabs with buttons beside them.
/// </summary>
public class TabsAndButtonContainer : Div
{
    public TabsAndButtonContainer(params object?[] content) : base(content) => this.Class = "tabs-and-button-container";
}
