/*
 * Shows a modal form for one package version's status (download rule, unlisted, deprecated and a
 * deprecation reason) and saves the user's choices back to the feed. The page reads the current
 * status to preset each control. It posts back to a local handler that turns the control values
 * into a new PackageStatus. The feed ID, package name, optional group and version come from the
 * query string, and BuildUrl produces those same arguments.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/status")]
[SecuredTaskRequired(ProGetSecuredTask.ChangeStatus)]
[PageTitle("Set Package Status")]
internal sealed class SetPackageStatusPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument]
    public string Version { get; set; }

    /// <summary>
    /// Exposes the bound feed ID through the feed-scoped interface as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The argument names must match the query-string properties above so that the page can bind
    /// them when it opens.
    /// </summary>
    public static string BuildUrl(BrowsablePackageInfo package) => HttpArgumentProvider.BuildUrl<SetPackageStatusPage>(
        Arg("FeedId", package.Feed.FeedId),
        Arg("PackageName", package.Name),
        Arg("GroupName", package.Group),
        Arg("Version", package.Version)
    );

    protected override async Task CreateChildControlsAsync()
    {
        // This feed is disposed when CreateChildControlsAsync returns, so the postback handler
        // below opens its own.
        using var feed = Feed.GetFeed(this.FeedId);

        // Feeds without standard package status support are rejected with HTTP 400 before any
        // control is built.
        if (feed is not IStandardPackageFeed spf)
            throw new HttpException(400, "Operation is not supported on this feed type.");

        // The version string is parsed by the feed, so the accepted format follows the feed type.
        var status = await spf.GetPackageStatusAsync(new BrowsablePackageId(this.GroupName, this.PackageName, feed.ParseVersion(this.Version)));

        // The three options map the nullable Allow flag: null selects the empty value (use rules),
        // true selects "Allow" and false selects "Block".
        var ddlDownloads = new Select(
            new Option("Use licensing/vulnerability rules", "", status.Allow is null),
            new Option("Always allow downloads", "Allow", status.Allow is true),
            new Option("Always block downloads", "Block", status.Allow is false)
        );
        // Checked only when Listed is exactly false, so a null Listed shows as unchecked.
        var chkUnlisted = new AhCheckboxInput("Unlisted: reduce discovery by hiding in some search results")
        {
            Checked = status.Listed is false
        };
        var chkDeprecated = new AhCheckboxInput("Deprecated: inform package consumers if they have it installed/used in their projects")
        {
            Checked = status.Deprecated
        };
        var txtDeprecatedMessage = new AhTextInput()
        {
            Placeholder = "additional details about this deprecation",
            Value = status.DeprecationReason
        };

        var btnSetStatus = new PostBackButtonLink("Set Status", SetStatusAsync);

        // Each InfoBox appears only when the feed's API can't report that flag to clients, and the
        // reason field is shown only while Deprecated is checked.
        AhControls.Add(
            this.MainContent,
            new SlimFormField("Download allowed:", ddlDownloads),
            new SlimFormField("Options:", new Div(
                chkUnlisted,
                new InfoBox(InfoBoxType.Info, $"The {feed.FeedTypeName} API does not report unlisted {feed.PackageTypeName}s  to clients. This information will only be displayed in ProGet.") { Visible = !spf.SupportsUnlisting }
            ), new Div(
                chkDeprecated,
                new InfoBox(InfoBoxType.Info, $"The {feed.FeedTypeName} API does not report deprecation to clients. This information will only be displayed in ProGet.") { Visible = !spf.SupportsDeprecation }
            )),
            new Hideable(new SlimFormField("Deprecation reason:", txtDeprecatedMessage)) { Hideable.ShowIfChecked(chkDeprecated) },
            new ActionButtonContainer(btnSetStatus, new CloseModalButtonLink())
        );

        // Runs on the Set Status postback and maps the controls back: an empty dropdown value
        // gives Allow null with ClearAllowed true, and the reason is sent only when Deprecated is
        // checked.
        async Task SetStatusAsync()
        {
            using var feed = Feed.GetFeed(this.FeedId);
            // The cast relies on the type check made when the page was built, and it would throw
            // InvalidCastException if the feed were no longer a standard package feed.
            var spf = (IStandardPackageFeed)feed;

            await spf.SetPackageStatusAsync(
                new BrowsablePackageId(GroupName, PackageName, feed.ParseVersion(Version)),
                new PackageStatus
                {
                    Listed = !chkUnlisted.Checked,
                    Deprecated = chkDeprecated.Checked,
                    DeprecationReason = chkDeprecated.Checked ? AH.NullIf(txtDeprecatedMessage.Value, string.Empty) : null,
                    Allow = ddlDownloads.SelectedValue switch
                    {
                        "Allow" => true,
                        "Block" => false,
                        _ => null
                    },
                    ClearAllowed = string.IsNullOrEmpty(ddlDownloads.SelectedValue)
                }
            );

            // Reached only if the save didn't throw, so a failed save leaves the modal open.
            this.CloseModalWindow(true);
        }
    }
}
