/*
 * Modal confirmation page for the comma-separated extension names in the query string. It lists
 * them and warns about other cluster nodes when the edition or high-availability mode calls for
 * it. On Install it starts a shared ExtensionUpdater in the background and redirects to the status
 * page that polls it.
 */
using Privobex.Extensibility;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Shared;
using Privobex.Security;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install")]
internal sealed class InstallExtensionsPage : ProGetSimplePage
{
    [QueryStringArgument]
    public string? Extensions { get; set; }

    public static string BuildUrl(string extensions) => HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(Arg(nameof(Extensions), extensions));

    protected override void CreateChildControls()
    {
        // Splitting keeps empty entries and spaces, e.g. "A,,B" gives three names, one empty. The
        // same array is both listed and passed to the updater.
        var extensionsToInstall = this.Extensions!.Split(',');

        var content = new Div(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Unless you are using a shared directory for your extension library, you will need to manually update extensions in all other nodes in your load-balancing or high-availability cluster. This updater will only update extensions for the current web node.")
            ) { Visible = LicensingInformation.IsLoadBalancedOnlyEdition || ProGetConfig.Service.HighAvailabilityMode },
            InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P("Click ", new B("Install"), " below to install or update the following extensions:"),
            new Ul(extensionsToInstall.Select(e => new Li(e)))
        );

        var installButton = new PostBackButtonLink(
            "Install",
            () => {
                // Replaces any earlier updater in the shared slot, so the status page reports only
                // this run.
                ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
                // The task is discarded so the postback returns at once. UpdateAsync catches its
                // own exceptions and reports them through Done and Error.
                _ = Task.Run(ExtensionUpdater.Current.UpdateAsync);
                this.Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
            }
        );

        this.MainContent.Add(
            content,
            new ActionButtonContainer(
                installButton,
                new CloseModalButtonLink()
            )
        );
    }
}
