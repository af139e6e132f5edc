/*
 * Adds a client-side onclick that builds the target URL from the selected values of ValuesTable
 * and opens it with AhModal.Create. The call also passes an optional close action and optional
 * modal dimensions as JSON.
 */
using Privobex.Web.Controls.ButtonLinks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Controls;

/// <summary>
/// Renders <see cref="T:Privobex.Web.Controls.ButtonLinks.ButtonLink" /> that opens a modal with an <see cref="T:Privobex.Web.Controls.AhTable" /> selection.
/// </summary>
public class BulkEditButtonLink : ButtonLink
{
    public BulkEditButtonLink()
    {
    }

    public BulkEditButtonLink(string href, string text, AhTable valuesTable)
        : base(href, text)
    {
        ValuesTable = valuesTable;
    }

    public string ValuesPropertyName { get; set; } = "Values";

    public int? ModalWidth { get; set; }

    public int? ModalHeight { get; set; }

    public bool? RefreshOnClose { get; set; }

    public string RedirectToOnClose { get; set; }

    public PartialRenderDirective UpdateOnClose { get; set; }

    public AhTable ValuesTable { get; set; }

    protected override Task BeforeWriteHtmlAsync()
    {
        // Appends the parameter name with the proper separator: "/edit" becomes "/edit?Values=",
        // and "/edit?x=1" becomes "/edit?x=1&Values=".
        Href += (Href.Contains("?") ? "&" : "?") + ValuesPropertyName + "=";

        // A JavaScript expression that appends the table's selected values to the link's href at
        // click time.
        var prv = $"this.href + AhTable.GetValues('{ValuesTable?.ID}')";

        var actionData = new JObject();
        // At most one close action is sent, with precedence refresh, then redirect, then update of
        // the target ids.
        if (RefreshOnClose == true)
        {
            actionData.Add("refreshOnClose", RefreshOnClose);
        }
        else if (!string.IsNullOrEmpty(RedirectToOnClose))
        {
            actionData.Add("redirectToOnClose", RedirectToOnClose);
        }
        else if (UpdateOnClose?.HasTargets == true)
        {
            actionData.Add("updateOnClose", new JArray(UpdateOnClose.GetTargetIds()));
        }

        // When neither dimension is set, this serializes as {}.
        var dimensionsData = new JObject();
        if (ModalHeight.HasValue)
        {
            dimensionsData.Add("height", ModalHeight);
        }
        if (ModalWidth.HasValue)
        {
            dimensionsData.Add("width", ModalWidth);
        }

        // The script is appended after any existing onclick text, so earlier handlers run first.
        Attributes["onclick"] = Attributes["onclick"] + $"return AhModal.Create({prv}, {actionData.ToString( Formatting.None )}, {dimensionsData.ToString( Formatting.None )});";
        return base.BeforeWriteHtmlAsync();
    }
}
