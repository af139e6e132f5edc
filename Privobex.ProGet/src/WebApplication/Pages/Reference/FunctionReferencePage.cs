/*
 * A modal page, limited to system managers, that takes an optional function alias from the query
 * string and renders one info box naming it.
 */
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers.Api;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Reference;

[PageTitle("Function Reference")]
[CanonicalUrl("/reference/function")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class FunctionReferencePage : ProGetSimplePage
{
    /// <summary>
    /// Puts the alias into the URL as FunctionAliasName, the query argument bound by the property
    /// below.
    /// </summary>
    public static string BuildUrl(string functionAliasName)
    {
        return HttpArgumentProvider.BuildUrl<FunctionReferencePage>(Arg( nameof(FunctionAliasName), functionAliasName ));
    }

    /// <summary>
    /// Marked optional, so the page still loads when the URL has no alias.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string FunctionAliasName { get; set; }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Info( $"TODO: This will show the usage for {this.FunctionAliasName}." )
        );
    }
}
