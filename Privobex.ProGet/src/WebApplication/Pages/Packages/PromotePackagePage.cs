/*
 * Shows a modal form that promotes one package version from a source feed to another feed of the
 * same type. On load it checks that the source feed exists, warns on free, edge-node or invalid
 * licenses, and stops if the source feed's PromoteToFeedId is -1. Otherwise it offers the target
 * feeds the user can both view and write to. A non-null PromoteToFeedId fixes the target: the
 * dropdown is hidden, that feed's name is shown, and the click handler uses that ID. The Promote
 * postback checks write rights again, requires both feeds to be package feeds, and calls
 * PromotePackageAsync with the user name and comments. On success it closes the modal; any
 * exception is reported in the shared error box.
 */
using Privobex.Data;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Packaging;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/promote")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPkgsInFeed)]
internal sealed class PromotePackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// ParentUrl records the raw URL of the request that builds the link, so an anonymous user can
    /// later be sent to login and returned there.
    /// </summary>
    public static string BuildUrl(string packageName, string? groupName, string version, int fromFeedId, string? fileType = null) => BuildUrl<PromotePackagePage>(
        Arg(nameof(PackageName), packageName),
        Arg(nameof(GroupName), groupName),
        Arg(nameof(Version), version),
        Arg(nameof(FileType), fileType),
        Arg(nameof(FromFeedId), fromFeedId),
        Arg(nameof(ParentUrl), AhHttpContext.Current.Request.RawUrl)
    );

    [QueryStringArgument]
    public string PackageName { get; set; } = null!;
    [QueryStringArgument(IsOptional = true)]
    public string? GroupName { get; set; }
    [QueryStringArgument]
    public string Version { get; set; } = null!;
    [QueryStringArgument(IsOptional = true)]
    public string? FileType { get; set; }
    [QueryStringArgument]
    public int FromFeedId { get; set; }
    [QueryStringArgument]
    public string ParentUrl { get; set; } = null!;
    /// <summary>
    /// For feed-scoped checks, this page is scoped to the source feed, not the target.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FromFeedId;

    protected override void CreateChildControls()
    {
        // One hidden error box is shared by every early exit and by the click handler. Each of
        // them adds a paragraph and makes the box visible.
        var ctlError = new InfoBox
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        var allFeeds = DB.Feeds_GetFeeds(false);
        var fromFeedData = allFeeds.FirstOrDefault(f => f.Feed_Id == this.FromFeedId);
        if (fromFeedData is null)
        {
            ctlError.Controls.Add(new P("Invalid from feed."));
            ctlError.Visible = true;

            this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
            return;
        }

        this.Title = $"Promote {this.PackageName} from {fromFeedData.Feed_Name}";


        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    "Package promotion is limited in ProGet Free. You can promote packages, but only through the web interface (i.e. not API), and you won't be able to see who did it, when, or why. See the ",
                    PrivobexDocsLink.PackagePromotion("Package Promotion Availability"),
                    " documentation for more information"
                )
            );
        }

        var fromFeedObj = Feed.GetFeed(this.FromFeedId);
        // A PromoteToFeedId of -1 blocks promotion for this feed. Null lets the user choose a
        // target, and any other value fixes the target.
        if (fromFeedObj?.FeedConfig?.PromoteToFeedId == -1)
        {
            ctlError.Controls.Add(new P("This feed has disabled package promotion."));
            ctlError.Visible = true;

            this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
            return;
        }

        // Candidate targets must match the source feed's type, must not be the source feed, and
        // must grant the user both view and write rights. They are sorted by name for the
        // dropdown.
        var availableToFeeds = allFeeds
            .Where(f => f.FeedType_Name == fromFeedData.FeedType_Name)
            .Where(f => f.Feed_Id != this.FromFeedId)
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPkgsInFeed, f.Feed_Id))
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.WriteToFeed, f.Feed_Id))
            .OrderBy(f => f.Feed_Name)
            .ToList();

        // An empty list sends anonymous users to the login page with ParentUrl as the return
        // address. Signed-in users see an error and a close button instead.
        if (availableToFeeds.Count == 0)
        {
            if (WebUserContext.IsAnonymous)
            {
                CloseModalWindow(LogInPage.BuildUrl(this.ParentUrl));
            }
            else
            {
                ctlError.Controls.Add(new P("There are no available feeds to promote the '" + this.PackageName + "' package."));
                ctlError.Visible = true;

                this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
            }

            return;
        }

        var ddlToFeed = new SelectList(availableToFeeds.Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString())));
        var txtComments = new AhTextArea { Placeholder = "No comments", Rows = 3 };

        PostBackButtonLink btnPromote = new PostBackButtonLink
        {
            InnerText = "Promote",
            ClickAsync = async () =>
            {
                try
                {
                    using var fromFeed = Feed.GetFeed(this.FromFeedId);
                    // When the target is not fixed by config, the posted dropdown value is parsed,
                    // and a value that does not parse becomes 0.
                    var toFeedId = (fromFeed?.FeedConfig?.PromoteToFeedId is null)
                        ? AH.ParseInt(ddlToFeed.SelectedValue).GetValueOrDefault()
                        : fromFeed.FeedConfig.PromoteToFeedId.Value;

                    // Write rights are checked against the resolved target ID before it is opened.
                    // This matters because the ID comes from posted data or config, not from the
                    // filtered list.
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.WriteToFeed, feedId: toFeedId);

                    using var toFeed = Feed.GetFeed(toFeedId);
                    if (fromFeed is not IPackageFeed fromPackageFeed)
                        throw new InvalidOperationException($"Specified from feed {fromFeed?.FeedName} (ID={this.FromFeedId}) does not support package promotion.");
                    if (toFeed is not IPackageFeed toPackageFeed)
                        throw new InvalidOperationException($"Specified to feed {toFeed?.FeedName} (ID={ddlToFeed.SelectedValue}) does not support package promotion.");

                    // The version ID uses the default qualifier, so the promotion is addressed by
                    // name, group and version only.
                    await fromPackageFeed.PromotePackageAsync(
                        new PackageVersionId(new PackageNameId(fromPackageFeed.FeedType, this.PackageName, this.GroupName, null), this.Version, default(PUrlQualifier), null),
                        toPackageFeed,
                        UserContext.Current?.UserInfo?.Name,
                        txtComments.Value,
                        this.Context.CancellationToken
                    );

                    // Closing with true happens only after PromotePackageAsync completes without
                    // throwing.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // The exception message is shown as is, and the handler returns without
                    // closing the modal so the user can retry or cancel.
                    ctlError.Controls.Add(new P("An error occurred promoting the package: " + ex.Message));
                    ctlError.Visible = true;
                    return;
                }
            }
        };

        var fromFeedConfig = fromFeedData.FeedConfiguration;
        // The fixed target's row is read from FeedCache only to show its name. When
        // PromoteToFeedId is null this stays null.
        var toFeedData = fromFeedConfig?.PromoteToFeedId == null ? null : FeedCache.GetFeed(fromFeedData.FeedConfiguration!.PromoteToFeedId.Value);

        // The two "To feed:" fields have opposite Visible conditions, so exactly one of them
        // renders: the dropdown or the fixed feed name.
        this.MainContent.Add(
            ctlError,
            new SlimFormField("To feed:", ddlToFeed) { Visible = (fromFeedConfig?.PromoteToFeedId is null) },
            new SlimFormField("To feed:", toFeedData?.Feed_Name) { Visible = (fromFeedConfig?.PromoteToFeedId is not null) },
            new SlimFormField("Comments:", txtComments),
            new ActionButtonContainer(btnPromote, new CloseModalButtonLink())
        );
    }
}
