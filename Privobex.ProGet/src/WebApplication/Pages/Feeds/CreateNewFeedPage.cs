/*
 * Builds the page where a user picks a package type for a new feed. It shows a banner with a
 * breadcrumb back to the feed list, an explanatory box, and then titled groups of link boxes, one
 * box per feed type. Each box comes from GetBlock, which reads the type's name, description and
 * icon and points the box at the creation modal for that type. Access is checked through
 * IPrivilegesValidator. AddSideBySideResources attaches the page's stylesheet, plus a dark-mode
 * one when that mode is on.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[LocalizedPageTitle("CreateNewFeedPage/Title")]
[CanonicalUrl("/feed/new")]
internal sealed class CreateNewFeedPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Holds the feed types that GetBlock has rendered. It starts with FeedType.UNUSED, and as a
    /// set it keeps one entry per type even when a type is shown in several groups.
    /// </summary>
    private readonly SortedSet<FeedType> added = [FeedType.UNUSED];

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateNewFeedPage>();

    protected override void CreateChildControls()
    {
        var fc = this.MainContent;

        var banner = new ProGetBanner(Localization.CreateNewFeedPage.Title)
        {
            { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() },
        };

        // The groups overlap. NuGet appears under both the most common and the developer library
        // groups, and Docker under both the most common and the container groups, so each of those
        // types yields two boxes that open the same modal.
        fc.Add(
            banner,
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Education,
                    new H2(Localization.CreateNewFeedPage.WhatIsAFeed.Heading),
                    new P(Localization.CreateNewFeedPage.WhatIsAFeed.Description),
                    new P(Localization.CreateNewFeedPage.WhatIsAFeed.CallToAction)
                ),
                new TitledContainer(
                    Localization.CreateNewFeedPage.FeedTypes.MostCommon,
                    new LinkBoxCollection(
                        GetBlock(FeedType.NuGet),
                        GetBlock(FeedType.Docker),
                        GetBlock(FeedType.Universal)
                    )
                    {
                        Class = "template-container"
                    }
                ),
                new TitledContainer(
                    Localization.CreateNewFeedPage.FeedTypes.DeveloperLibraries,
                    new LinkBoxCollection(
                        GetBlock(FeedType.Npm),
                        GetBlock(FeedType.Maven2),
                        GetBlock(FeedType.Pypi),
                        GetBlock(FeedType.RubyGems),
                        GetBlock(FeedType.NuGet),
                        GetBlock(FeedType.Conda),
                        GetBlock(FeedType.Cran),
                        GetBlock(FeedType.Pub),
                        GetBlock(FeedType.Cargo),
                        GetBlock(FeedType.Composer),
                        GetBlock(FeedType.Conan)
                    )
                    {
                        Class = "template-container"
                    }
                ),
                new TitledContainer(
                    Localization.CreateNewFeedPage.FeedTypes.System,
                    new LinkBoxCollection(
                        GetBlock(FeedType.Chocolatey),
                        GetBlock(FeedType.PowerShell),
                        GetBlock(FeedType.OpenVsx),
                        GetBlock(FeedType.Vsix),
                        GetBlock(FeedType.Rpm),
                        GetBlock(FeedType.Debian2),
                        GetBlock(FeedType.Apk),
                        GetBlock(FeedType.Terraform)
                    )
                    {
                        Class = "template-container"
                    }
                ),
                new TitledContainer(
                    Localization.CreateNewFeedPage.FeedTypes.Containers,
                    new LinkBoxCollection(
                        GetBlock(FeedType.Helm),
                        GetBlock(FeedType.Docker)
                    )
                    {
                        Class = "template-container"
                    }
                ),
                new TitledContainer(
                    Localization.CreateNewFeedPage.FeedTypes.Other,
                    new LinkBoxCollection(
                        GetBlock(FeedType.Bower),
                        GetBlock(FeedType.Asset)
                    )
                    {
                        Class = "template-container"
                    }
                )
            )
        );

    }

    /// <summary>
    /// Makes one link box for a feed type and records the type in added. Calling it again for the
    /// same type returns a new box and leaves the set unchanged.
    /// </summary>
    private IconCharacterLinkBox GetBlock(FeedType feedType)
    {
        var info = FeedTypeInfo.Infos[feedType];

        this.added.Add(feedType);

        // The link target is the creation modal built for info.Type, so choosing a box starts
        // creation of a feed of that type.
        return new IconCharacterLinkBox(LinkBoxIconType.Image, info.IconUrl, CreateNewFeedModalPage.BuildUrl(info.Type), info.Name, info.Description)
            .ToModalLink();
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // The page is allowed when the user may create a feed in at least one feed group.
        // Otherwise the denial names the ManageFeeds task and the user's name, which is null when
        // there is no user info.
        if (!WebUserContext.CanCreateFeedInAtLeastOneFeedGroup())
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeeds, WebUserContext.UserInfo?.Name);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(
            new StylesheetResource("/pages/feeds/createnewfeedpage.cs.css")
        );

        // The dark-mode sheet is included after the base sheet, so it adds to the base styles
        // rather than replacing them.
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/feeds/createnewfeedpage.cs.darkmode.css")
            );
        }
    }

}
