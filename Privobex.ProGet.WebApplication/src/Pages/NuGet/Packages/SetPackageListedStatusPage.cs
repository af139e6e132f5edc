/*
 * Renders a modal confirmation that lists or unlists one NuGet package version, or every
 * non-cached version of that package, in a feed chosen by query string. The save button's handler
 * opens the feed and a database context. It writes the listed flag inside one transaction,
 * together with the recomputed latest and latest-stable versions, and then commits. Only after the
 * commit, and only when unlisting, it looks each affected version up in the feed and fires an
 * "unlisted" webhook for it, then closes the modal.
 */
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages;

[CanonicalUrl("/packages/set-listed-status")]
[ModalPage(Width = 500, Height = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class SetPackageListedStatusPage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? PackageId { get; set; }
    [QueryStringArgument]
    public string? PackageVersion { get; set; }
    [QueryStringArgument]
    public bool Listed { get; set; }

    /// <summary>
    /// Exposes the query-string feed through the interface explicitly, so the public property stays
    /// a plain int while the interface sees an int?.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Query-string keys come from nameof, so renaming a property also renames its key and older
    /// links stop binding to it.
    /// </summary>
    public static string BuildUrl(int feedId, string packageId, string packageVersion, bool list)
    {
        return HttpArgumentProvider.BuildUrl<SetPackageListedStatusPage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageId), packageId), Arg(nameof(PackageVersion), packageVersion), Arg(nameof(Listed), list));
    }

    protected override void CreateChildControls()
    {
        var actionName = this.Listed ? "List" : "Unlist";
        this.Title = $"{actionName} {this.PackageId} (v{this.PackageVersion})";

        var saveButton = new PostBackButtonLink
        {
            InnerText = actionName + " Package",
        };

        var chkUnlistAllVersions = new AhCheckboxInput
        {
            LabelText = actionName + " all versions of this package"
        };
        // Declared outside the click handler so the versions written in the transaction are still
        // at hand for the webhook loop after commit. It holds raw version text in the all-versions
        // case and the parsed, normalized string in the single case.
        var packageVersions = new List<string>();
        saveButton.ClickAsync = async () =>
        {
            using (var nugetFeed = NuGetFeed.GetNuGetFeed(this.FeedId))
            {
                using (var db = new ProGet.Data.DB.Context())
                {
                    db.BeginTransaction();
                    if (chkUnlistAllVersions.Checked)
                    {
                        // Cached versions are excluded, so only versions stored in the feed itself
                        // change status.
                        packageVersions = db.NuGetPackagesV2_GetPackages(feedId: this.FeedId, packageName: this.PackageId)
                            .Where(p => !p.Cached_Indicator)
                            .Select(p => p.Version_Text)
                            .ToList();

                        // With all versions unlisted there is no latest version, so both maximums
                        // are null; with all listed they come from every non-cached version.
                        var allListed = this.Listed ? packageVersions.Select(v => NuGetVersion.Parse(v)).ToList() : new List<NuGetVersion>();
                        var allMax = allListed.DefaultIfEmpty().Max();
                        var allMaxTrue = allListed.Where(v => !v.IsPrerelease).DefaultIfEmpty().Max();

                        foreach (var version in packageVersions)
                        {
                            db.NuGetPackagesV2_SetListed(feedId: nugetFeed.FeedId, packageName: this.PackageId, packageVersion: version, listed: this.Listed, maxAll: allMax?.UniquePart, maxTrue: allMaxTrue?.UniquePart);
                        }
                    }
                    else
                    {
                        // Parsing throws on a missing or malformed version before any row is
                        // written, while the transaction is still uncommitted.
                        var version = NuGetVersion.Parse(this.PackageVersion);
                        packageVersions.Add(version.ToString());

                        // The latest pointers are recomputed from the currently listed, non-cached
                        // versions with this change applied. Example: with {1.0.0, 2.0.0,
                        // 2.1.0-beta} listed, unlisting 2.1.0-beta leaves {1.0.0, 2.0.0}, so
                        // maxAll and maxTrue are both 2.0.0. Unlisting 2.0.0 instead gives maxAll
                        // 2.1.0-beta and maxTrue 1.0.0.
                        var listedVersions = db.NuGetPackagesV2_GetPackage(feedId: this.FeedId, packageName: this.PackageId, source: null)
                            .Where(p => p.Listed_Indicator && !p.Cached_Indicator)
                            .Select(p => NuGetVersion.Parse(p.Version_Text))
                            .ToSortedSet();
                        // The sorted set makes the add a no-op when the version is already listed
                        // and the remove a no-op when it is not.
                        if (this.Listed)
                            listedVersions.Add(version);
                        else
                            listedVersions.Remove(version);
                        // On an empty set DefaultIfEmpty yields a single null, so both maximums
                        // are passed as null.
                        var maxAll = listedVersions.DefaultIfEmpty().Max();
                        var maxTrue = listedVersions.Where(v => !v.IsPrerelease).DefaultIfEmpty().Max();

                        db.NuGetPackagesV2_SetListed(feedId: nugetFeed.FeedId, packageName: this.PackageId, packageVersion: version.UniquePart, listed: this.Listed, maxAll: maxAll?.UniquePart, maxTrue: maxTrue?.UniquePart);
                    }

                    db.CommitTransaction();

                    // Webhooks fire only once the status change has been committed. Versions that
                    // the feed query no longer finds are skipped without error.
                    if (!this.Listed)
                    {
                        foreach (var version in packageVersions)
                        {
                            var queryOptions = new NuGetQueryOptions
                            {
                                PropertyValues = { { "Id", this.PackageId }, { "Version", version } }
                            };
                            var feedPackage = (await nugetFeed.QueryAsync(queryOptions)).FirstOrDefault();

                            if (feedPackage != null)
                            {
                                await nugetFeed.TriggerWebhooksAsync(feedPackage, "unlisted");
                            }
                        }
                    }
                }
                this.CloseModalWindow();
            }
        };

        // Package id and version are HTML-encoded because they come from the query string and are
        // placed into raw InnerHtml. The undo hint appears only when unlisting.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P
                {
                    InnerHtml = $"Are you sure you want to {actionName.ToLower()} <b>{HttpUtility.HtmlEncode(this.PackageId)} {HttpUtility.HtmlEncode(this.PackageVersion)}</b>? <br /><br />"
                        + (!this.Listed
							// ReSharper disable once LocalizableElement
							? "You will need to know the URL of the package directly in order to undo this operation."
                        : "")
                },
                new Div(chkUnlistAllVersions)
            ),

            new Layout.ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
