/*
 * Renders a modal whose client script, started at the Knockout entry point, polls an Ajax method
 * for the state of the single shared ExtensionUpdater.Current job. The status call reports that
 * job's latest message, error flag and done flag; a second Ajax method reloads extensions.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

/// <summary>
/// Modal page that polls the running install job and shows its latest message, error flag and
/// completion.
/// </summary>
[SecuredTaskRequired(ProGetSecuredTask.ManageBuiltInFeed)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/status")]
internal sealed class InstallExtensionsStatusPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InstallExtensionsStatusPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "InstallExtensionsStatusPage.Init",
                InputArguments = new
                {
                    GetStatusUrl = Ajax.GetUrl(GetUpdateStatus),
                    RestartWeb = Ajax.GetUrl(RestartWeb)
                }
            }
        );
    }

    [AjaxMethod]
    private static object? GetUpdateStatus()
    {
        // Reading the static field once keeps every value below tied to one job, even if a new
        // install replaces Current meanwhile.
        var updater = ExtensionUpdater.Current;
        // Returns null when no job has been started since the process began.
        if (updater == null)
            return null;

        // isOk is always the inverse of isError, so any Error-level message marks the job failed,
        // even after Done.
        return new
        {
            message = updater.LatestMessage,
            status = new { isError = updater.Error, isOk = !updater.Error },
            isDone = updater.Done
        };
    }

    /// <summary>
    /// Only reloads extensions; it does not restart nodes or the process as the updater does.
    /// </summary>
    [AjaxMethod]
    private static void RestartWeb() => ExtensionsManager.Reload();

    protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("~/pages/administration/extensions/installextensionsstatuspage.cs.js"));
}
