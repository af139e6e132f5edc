// Stand-in for the maker's web framework: tab strips.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout;

/// <summary>
/// One tab: a list item around a link; the selected tab has class "current-tab".
/// </summary>
public class Tab : Li
{
    public Tab(object? text, string? url, bool selected = false)
        : this(new A(url, text), selected)
    {
    }
    public Tab(A link, bool selected = false)
    {
        this.Controls.Add(link);
        this.Selected = selected;
    }

    public bool Selected
    {
        get => this.Classes.Contains("current-tab");
        set
        {
            if (value)
                this.Classes.Add("current-tab");
            else
                this.Classes.Remove("current-tab");
        }
    }
}

/// <summary>
/// A list of tabs; the derived classes differ only in their style.
/// </summary>
public abstract class TabsBase : Ul
{
    protected TabsBase(string style, IEnumerable<Tab> tabs)
    {
        this.Class = "tabs " + style;
        AhControls.Add(this.Controls, tabs);
    }

    public void Add(object? text, string? url, bool selected = false) => this.Controls.Add(new Tab(text, url, selected));
}

public class UnderlinedTabs(IEnumerable<Tab> tabs) : TabsBase("underlined", tabs)
{
    public UnderlinedTabs(params Tab[] tabs) : this((IEnumerable<Tab>)tabs) { }
}

public class SolidTabs(IEnumerable<Tab> tabs) : TabsBase("solid", tabs)
{
    public SolidTabs(params Tab[] tabs) : this((IEnumerable<Tab>)tabs) { }
}

public class HollowTabs(IEnumerable<Tab> tabs) : TabsBase("hollow", tabs)
{
    public HollowTabs(params Tab[] tabs) : this((IEnumerable<Tab>)tabs) { }
}
