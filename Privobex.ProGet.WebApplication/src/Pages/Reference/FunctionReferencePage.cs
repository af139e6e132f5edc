/*
 * A modal page that, for an optional FunctionAliasName query-string argument, shows only an
 * information box naming that function. A missing argument leaves the name blank in the message.
 */
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Reference;

[PageFree.PageTitle("Function Reference")]
[PageFree.CanonicalUrl("/reference/function")]
[PageFree.ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class FunctionReferencePage : ProGetSimplePage
{
    public static string BuildUrl(string functionAliasName) => HttpArgs.HttpArgumentProvider.BuildUrl<FunctionReferencePage>(Arg("FunctionAliasName", functionAliasName));

    [QueryStringArgument(IsOptional = true)]
    public string FunctionAliasName { get; set; }
    protected override void CreateChildControls() => MainContent.Add(InfoBox.Info("TODO: This will show the usage for " + this.FunctionAliasName + "."));
}
