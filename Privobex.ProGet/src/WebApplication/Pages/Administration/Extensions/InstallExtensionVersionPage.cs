/*
 * Renders a modal for choosing one version of a named extension and starts an install of that
 * version. It queries the update feed for all versions of the extension and offers the stable
 * ones, newest first, under a leading "Latest" choice. On Install it stores a new ExtensionUpdater
 * in ExtensionUpdater.Current, runs it in the background and redirects to the status page. A
 * missing Extension argument gives a 404, and an empty or failed feed lookup gives a warning
 * instead of the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility;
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
using ExtensionVersion = Privobex.UPack.UniversalPackageVersion;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(ProGetSecuredTask.ManageBuiltInFeed)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/version")]
internal sealed class InstallExtensionVersionPage : ProGetSimplePage
{
    [QueryStringArgument]
    public string? Extension { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? InstalledVersion { get; set; }

    public static string BuildUrl(string extension, string? installedVersion = null) => HttpArgumentProvider.BuildUrl<InstallExtensionVersionPage>(Arg(nameof(Extension), extension), Arg(nameof(InstalledVersion), installedVersion));

    protected override async Task CreateChildControlsAsync()
    {
        // The throw expression makes Extension required, even though the base query-string binding
        // does not enforce it.
        this.Title = "Install " + (this.Extension ?? throw new HttpException(404, "Extension name require"));

        var divSummary = new Div(
            Privobex.Web.Controls.InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P("Select the version of " + this.Extension + " you would like to install then click ", new B("Install"), " below.")
        );

        var client = new PrivobexDenClient(ProGetConfig.Extensions.UpdateFeedUrl);

        IOrderedEnumerable<PrivobexDenExtension>? extensions = null;
        try
        {
            // Only versions with no prerelease part are kept. The match is on Name or Title,
            // ignoring case, and the currently installed version is dropped. Example: installed
            // 2.1.0 with feed versions 2.0.0, 2.1.0 and 3.0.0-rc lists only 2.0.0.
            extensions = (await client.GetExtensionsAsync(allProducts: false, allVersions: true).ConfigureAwait(false))
                .Where(e => e.Version.Prerelease == null && (e.Name.Equals(this.Extension, StringComparison.OrdinalIgnoreCase) || e.Title.Equals(this.Extension, StringComparison.OrdinalIgnoreCase)) && (this.InstalledVersion == null || e.Version != ExtensionVersion.TryParse(this.InstalledVersion)))
                .OrderByDescending(e => e.Version);
        }
        catch
        {
        }

        // Count() enumerates the filtered query. The dropdown and the button handler enumerate it
        // again.
        if ((extensions?.Count() ?? 0) <= 0)
        {
            this.MainContent.Add(new Privobex.Web.Controls.InfoBox(InfoBoxType.Warning, "Could not find any versions of this extension in the extension source."));
            return;
        }

        // Add latest to the top of the list.
        var ddVersion = new Select(new Option("Latest", "latest"));
        ddVersion.Controls.AddRange(
            from extension in extensions!
            select new Option(extension.Version.ToString(), extension.Version.ToString())
        );

        var btnInstall = new PostBackButtonLink("Install", () =>
        {
            if (ddVersion.SelectedValue == "latest")
            {
                // The feed's Name is used rather than the query argument, since the match may have
                // been on Title. First() is the newest stable entry. A name-only updater installs
                // the feed's current version.
                ExtensionUpdater.Current = new ExtensionUpdater(new[] { extensions!.First().Name });
            }
            else
            {
                // The selected version is pinned exactly. ExtensionUpdater then downloads only a
                // feed entry whose version equals it.
                ExtensionUpdater.Current = new ExtensionUpdater(new Dictionary<string, ExtensionVersion?> { { extensions!.First().Name, ExtensionVersion.TryParse(ddVersion.SelectedValue) } });
            }

            // Fire and forget: the request returns immediately and progress is read through
            // ExtensionUpdater.Current.
            Task.Run(ExtensionUpdater.Current.UpdateAsync);
            this.Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
        });

        this.MainContent.Add(
            divSummary,
            new SlimFormField("Version", ddVersion),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload a Version") { Hollow = true, Solid = false, Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.Red }) { Visible = !string.IsNullOrWhiteSpace(this.InstalledVersion) },
                btnInstall,
                new CloseModalButtonLink()
            )
        );
    }
}
