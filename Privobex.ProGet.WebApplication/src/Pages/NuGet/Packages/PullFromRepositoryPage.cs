/*
 * A modal page that installs a NuGet package into a NuGet feed by fetching it from a remote
 * repository. GetConnectorPackageAsync locates the package, either at a URL the user typed or
 * through the feed's own connectors, and returns the matching connector with the package metadata.
 * The click handler downloads the package into a temporary stream and installs it. Users without
 * package admin rights on the feed can only create new versions. A generic error box becomes
 * visible with a specific reason appended whenever the lookup or install fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages;

[ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
[PageTitle("Pull from Another Repository")]
[CanonicalUrl("/packages/add-package/pull")]
[SecuredTaskRequired(ProGetSecuredTask.ConnectorManage)]
internal sealed class PullFromRepositoryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string PackageId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string PackageVersion { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string packageId = null, string packageVersion = null)
    {
        return HttpArgumentProvider.BuildUrl<PullFromRepositoryPage>(Arg("FeedId", feedId), Arg("PackageId", packageId), Arg("PackageVersion", packageVersion));
    }

    protected override void CreateChildControls()
    {
        var txtFeedUrl = new AhTextInput
        {
            Placeholder = "search all connector feeds"
        };
        // The ID input is required only when none was passed in; a passed-in ID is displayed but
        // disabled.
        var txtPackageId = new AhTextInput
        {
            Required = this.PackageId == null,
            Value = this.PackageId,
            Disabled = this.PackageId != null
        };
        // Version is optional; leaving it blank makes the lookup filter on the latest version.
        var txtPackageVersion = new AhTextInput
        {
            Value = this.PackageVersion,
            Placeholder = "latest version",
            Disabled = this.PackageVersion != null
        };

        var ctlError = InfoBox.Error(new P("The package could not be installed."));
        ctlError.Visible = false;

        var buttonAdd = new PostBackButtonLink
        {
            InnerText = "Install Package",
            ClickAsync = async () =>
            {
                // The feed is disposed when the click handler finishes, whichever return path it
                // takes.
                using var feed = NuGetFeed.GetNuGetFeed(this.FeedId);

                // A null result covers both "not found" and lookup errors, because
                // GetConnectorPackageAsync swallows exceptions.
                var package = await this.GetConnectorPackageAsync(feed, txtFeedUrl.Value.Trim(), txtPackageId.Value.Trim(), txtPackageVersion.Value.Trim());
                if (package == null)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("The package was not found on the remote repository."));
                    return;
                }

                try
                {
                    // The temporary stream is created with the package's reported size, and the
                    // whole remote stream is copied into it before installation starts.
                    using var tempStream = TemporaryStream.Create(package.Item2.PackageSize);
                    using (var sourceStream = await package.Item1.OpenPackageAsync(package.Item2))
                    {
                        sourceStream.CopyTo(tempStream);
                    }
                    // Rewinding is required: after CopyTo the position sits at the end, and
                    // without the rewind the installer would read nothing.
                    tempStream.Position = 0;

                    // Users without package admin rights on this feed may not replace an existing
                    // version.
                    await feed.InstallPackageAsync(tempStream, WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackagesAdmin, this.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P(ex.Message));
                    return;
                }


                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlError,
            new SlimFormField("NuGet feed:", txtFeedUrl),
            new SlimFormField("Package ID:", txtPackageId),
            new SlimFormField("Package version:", txtPackageVersion),
            new ActionButtonContainer(
                buttonAdd,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Returns the first match, checking the explicit feed URL first and then each feed connector
    /// in order. A connector that throws is skipped and the next one is tried. An exception from
    /// the explicit-URL query reaches the outer catch instead, which returns null without trying
    /// the feed's connectors.
    /// </summary>
    private async Task<Tuple<NuGetConnector, ProGetFeedPackage>> GetConnectorPackageAsync(NuGetFeed feed, string feedUrl, string packageId, string packageVersion)
    {
        try
        {
            // Builds an OData filter in which single quotes are doubled for the string literal:
            // version "1.0'x" gives "Version eq '1.0''x'", and a blank version gives
            // "IsLatestVersion".
            string filter = string.IsNullOrWhiteSpace(packageVersion) ? "IsLatestVersion" : "Version eq '" + packageVersion.Replace("'", "''") + "'";
            var queryOptions = new NuGetQueryOptions { Filter = filter };

            NuGetConnector connector;

            if (!string.IsNullOrEmpty(feedUrl))
            {
                // A connector is created on the fly for the typed URL; if it returns no results,
                // the search falls through to the feed's configured connectors.
                connector = new NuGetConnector(feedUrl);
                var results = await connector.FindPackagesByIdAsync(queryOptions, packageId);
                var first = results.FirstOrDefault();
                if (first != null)
                    return Tuple.Create(connector, first);
            }

            foreach (var c in feed.Connectors)
            {
                connector = c;
                try
                {
                    var results = await connector.FindPackagesByIdAsync(queryOptions, packageId);
                    var first = results.FirstOrDefault();
                    if (first != null)
                        return Tuple.Create(connector, first);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
