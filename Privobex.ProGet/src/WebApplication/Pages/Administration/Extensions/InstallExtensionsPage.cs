/*
 * Confirms and starts installing or updating a comma-separated list of extensions passed in the
 * Extensions query argument. Each name is listed, and Install starts a background ExtensionUpdater
 * for the feed's current versions and redirects to the status page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Den;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(ProGetSecuredTask.ManageBuiltInFeed)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install")]
internal sealed class InstallExtensionsPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string? Extensions { get; set; }

    public static string BuildUrl(string? extensions = null) => HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(Arg(nameof(Extensions), extensions));

    protected override void CreateChildControls()
    {
        // Extensions is optional in binding but required here, so a bare URL fails with an
        // exception rather than showing an empty list.
        if (this.Extensions == null)
            throw new ArgumentNullException(nameof(this.Extensions));

        // Items are not trimmed or deduplicated. A repeated name makes the ExtensionUpdater
        // constructor throw when Install is clicked.
        var extensionsToInstall = this.Extensions.Split(',');

        var divSummary = new Div(
            Privobex.Web.Controls.InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P("Click ", new B("Install"), " below to install or update the following extensions:"),
            new Ul(extensionsToInstall.Select(e => new Li(e)))
        );

        var btnInstall = new PostBackButtonLink("Install", () =>
        {
            // Passing names only leaves every version null, so ExtensionUpdater takes each from
            // its latest-version query.
            ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
            Task.Run(ExtensionUpdater.Current.UpdateAsync);
            this.Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
        });

        this.MainContent.Add(
            divSummary,
            new ActionButtonContainer(
                btnInstall,
                new CloseModalButtonLink()
            )
        );
    }
}
