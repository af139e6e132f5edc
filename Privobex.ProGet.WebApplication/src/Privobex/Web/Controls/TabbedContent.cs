/*
 * Pairs a tab header with a Div of contents, both read by TabbedContainer.
 */
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

public sealed class TabbedContent
{
    /// <summary>
    /// The chained constructor receives a one-element array holding null, which passes its checks,
    /// so null content is rejected here instead.
    /// </summary>
    public TabbedContent(object tabName, object contents) : this(tabName, new[] { contents })
    {
        if (contents is null)
            throw new ArgumentNullException(nameof(contents));
    }

    public TabbedContent(object tabName, params object[] contents)
    {
        if (contents is null || contents.Length == 0)
            throw new ArgumentNullException(nameof(contents));

        if (tabName is null)
            throw new ArgumentNullException(nameof(tabName));

        // A name that is not already a Tab becomes a new Tab with href "#" and false as its third
        // argument.
        this.Tab = tabName as Tab ?? new Tab(tabName, "#", false);
        this.Contents = new Div(contents);

    }

    internal Tab Tab { get; }

    internal Div Contents { get; }
}
