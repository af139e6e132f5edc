/*
 * Modal page whose client script polls GetUpdateStatus to show the progress of the shared
 * ExtensionUpdater. On Windows the script is also given the URL of RestartWeb, which reloads
 * extensions.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/status")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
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
                    statusUrl = Ajax.GetUrl(GetUpdateStatus),
                    restartWebUrl = OperatingSystem.IsWindows() ? Ajax.GetUrl(RestartWeb) : null!,
                    redirectUrl = (string?)null
                }
            }
        );
    }

    [AjaxMethod]
    private static object? GetUpdateStatus()
    {
        var u = ExtensionUpdater.Current;
        // Null until an install has started in this process, since the updater lives in a static
        // field.
        if (u is null)
            return null;

        return new
        {
            message = u.LatestMessage,
            statusType = new { error = u.Error, ok = !u.Error },
            done = u.Done
        };
    }

    [AjaxMethod]
    private static void RestartWeb() => ExtensionsManager.Reload();

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/administration/extensions/installextensionsstatuspage.cs.js"));
    }
}
