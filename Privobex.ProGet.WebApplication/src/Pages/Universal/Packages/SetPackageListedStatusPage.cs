/*
 * Shows a modal that lists or unlists one universal package version, or every non-cached version
 * of it, in a feed named on the query string. The package may sit in an optional group, which is
 * joined to the name for the title and passed to every database call. The synchronous click
 * handler opens the feed and a database context, writes the listed flags inside one transaction,
 * commits, and closes the modal. It recomputes no latest versions and fires no webhooks.
 */
using System.Web;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[CanonicalUrl("/universal-packages/set-listed-status")]
[ModalPage(Width = 500, Height = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class SetPackageListedStatusPage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Optional; a null or empty group means an ungrouped package, and BuildUrl passes on whatever
    /// value it is given.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; }
    [QueryStringArgument]
    public string PackageVersion { get; set; }
    [QueryStringArgument]
    public bool Listed { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string groupName, string packageName, string packageVersion, bool listed)
    {
        return HttpArgumentProvider.BuildUrl<SetPackageListedStatusPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(GroupName), groupName),
            Arg(nameof(PackageName), packageName),
            Arg(nameof(PackageVersion), packageVersion),
            Arg(nameof(Listed), listed)
        );
    }

    protected override void CreateChildControls()
    {
        // Example: group "tools" and name "cli" give "tools/cli"; with no group the title shows
        // just "cli".
        var fullPackageName = this.PackageName;
        if (!string.IsNullOrEmpty(this.GroupName))
            fullPackageName = this.GroupName + '/' + fullPackageName;

        var actionName = this.Listed ? "List" : "Unlist";
        this.Title = $"{actionName} {fullPackageName} (v{this.PackageVersion})";

        var saveButton = new PostBackButtonLink
        {
            InnerText = actionName + " Package",
        };

        var chkUnlistAllVersions = new AhCheckboxInput
        {
            LabelText = actionName + " all versions of this package"
        };
        // Filled only by the all-versions branch, from stored version text.
        var packageVersions = new List<string>();
        saveButton.Click = () =>
        {
            using (var feed = Feeds.Universal.UniversalFeed.GetUniversalFeed(this.FeedId))
            {
                using (var db = new ProGet.Data.DB.Context())
                {
                    db.BeginTransaction();

                    if (chkUnlistAllVersions.Checked)
                    {
                        // Default status and indicator arguments are passed, and cached versions
                        // are filtered out, so only versions stored in the feed change.
                        packageVersions = db.ProGetPackages_GetPackageVersions(feedId: this.FeedId, groupName: this.GroupName, packageName: this.PackageName, packageStatus: default, yNIndicator: default)
                            .Where(p => !p.Cached_Indicator)
                            .Select(p => p.Version_Text)
                            .ToList();

                        foreach (var version in packageVersions)
                        {
                            db.ProGetPackages_SetListed(feed.FeedId, this.GroupName, this.PackageName, version, this.Listed);
                        }
                    }
                    else
                    {
                        // In the single-version case the query-string version text is passed as
                        // is, without parsing or normalizing.
                        db.ProGetPackages_SetListed(feed.FeedId, this.GroupName, this.PackageName, this.PackageVersion, this.Listed);
                    }

                    // The commit runs only after every update call has returned.
                    db.CommitTransaction();
                }
                this.CloseModalWindow();
            }
        };

        // The question shows PackageName without its group. Both values are HTML-encoded because
        // they come from the query string and go into InnerHtml.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P
                {
                    InnerHtml = $"Are you sure you want to {actionName.ToLower()} <b>{HttpUtility.HtmlEncode(this.PackageName)} {HttpUtility.HtmlEncode(this.PackageVersion)}</b>? <br /><br />"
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
