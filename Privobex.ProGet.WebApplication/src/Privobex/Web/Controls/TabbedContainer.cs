/*
 * A div containing an UnderlinedTabs strip built from each TabbedContent's Tab, followed by each
 * content div in the same order. After the div, it writes a jQuery invocation of
 * inedojq_TabbedContainer on itself. That function comes from an embedded script resource that
 * depends on jQuery.
 */
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

public sealed class TabbedContainer : Div, IMandatoryClientIdPolicyContainer
{
    /// <summary>
    /// The chained constructor runs first, so null is caught there, while an empty array fails here
    /// only after the controls have been built.
    /// </summary>
    public TabbedContainer(params TabbedContent[] contents) : this((IEnumerable<TabbedContent>)contents)
    {
        if (contents is null || contents.Length == 0)
            throw new ArgumentNullException(nameof(contents));
    }

    public TabbedContainer(IEnumerable<TabbedContent> contents)
    {
        if (contents is null)
            throw new ArgumentNullException(nameof(contents));

        // Both projections enumerate contents, so each tab keeps the position of its content.
        AhControls.Add(this.Controls, new UnderlinedTabs(contents.Select(c => c.Tab)), contents.Select(c => c.Contents));
    }

    /// <summary>
    /// The jQuery invocation is given this element, so an id is always required.
    /// </summary>
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return new JavascriptResource(
            this.GetType().Assembly,
            "/Controls/_ToPrivobexLib/inedojq_AhTabbedContainer.js",
            new ClientResource[]
            {
                PrivobexLibCR.jquery
            }
        );
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        base.WriteHtml(writer);

        ISimpleControl jq = new JQueryInvocation(this, "inedojq_TabbedContainer");
        jq.WriteHtml(writer);
    }
}
