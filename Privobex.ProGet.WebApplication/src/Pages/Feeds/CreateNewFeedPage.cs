/*
 * Renders the feed-type picker: a banner with a breadcrumb back to the feed list, an explanatory
 * tip, and five titled groups of link boxes, one box per feed type. Each box comes from GetBlock,
 * which looks the type up in FeedTypeInfo, records it in the added set and links to
 * CreateNewFeedModalPage for that type as a modal. ValidatePrivileges gates access to the page,
 * and AddSideBySideResources attaches its stylesheets, with an extra one in dark mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [CanonicalUrl("/feed/new")]
    [LocalizedPageTitle("CreateNewFeedPage/Title")]
    internal sealed class CreateNewFeedPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Returns the page URL from HttpArgumentProvider with no arguments; the page declares no
        /// query-string properties.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateNewFeedPage>();
        }

        protected override void CreateChildControls()
        {
            // Builds the whole page in one Add call. Every GetBlock call runs while this tree is
            // constructed, so a FeedType unknown to FeedTypeInfo throws here and the page cannot
            // render. Universal and Docker each appear in two groups, so each gets two separate
            // link boxes but only one entry in the added set.
            this.MainContent.Add(
                new ProGetBanner(
                    Localization.CreateNewFeedPage.Title
                )
                {
                    { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
                },
                new ContentContainer(
                    new InfoBox(InfoBoxType.Tip,
                        new H2(Localization.CreateNewFeedPage.WhatIsAFeed.Heading),
                        new P(Localization.CreateNewFeedPage.WhatIsAFeed.Description),
                        new P(Localization.CreateNewFeedPage.WhatIsAFeed.CallToAction)
                    ),
                    new TitledContainer(
                        Localization.CreateNewFeedPage.FeedTypes.MostCommon,
                        new LinkBoxCollection(
                            this.GetBlock(FeedType.Universal),
                            this.GetBlock(FeedType.Docker),
                            this.GetBlock(FeedType.Maven)
                        )
                        {
                            Class = "template-container"
                        }
                    ),
                    new TitledContainer(
                        Localization.CreateNewFeedPage.FeedTypes.DeveloperLibraries,
                        new LinkBoxCollection(
                            this.GetBlock(FeedType.Nuget),
                            this.GetBlock(FeedType.Python),
                            this.GetBlock(FeedType.npm),
                            this.GetBlock(FeedType.Bower),
                            this.GetBlock(FeedType.Universal),
                            this.GetBlock(FeedType.VSIX),
                            this.GetBlock(FeedType.VsCode),
                            this.GetBlock(FeedType.RubyGems),
                            this.GetBlock(FeedType.Composer),
                            this.GetBlock(FeedType.CarthageBinary),
                            this.GetBlock(FeedType.CarthageSource)
                        )
                        {
                            Class = "template-container"
                        }
                    ),
                    new TitledContainer(
                        Localization.CreateNewFeedPage.FeedTypes.System,
                        new LinkBoxCollection(
                            this.GetBlock(FeedType.Rpm),
                            this.GetBlock(FeedType.HashiCorp),
                            this.GetBlock(FeedType.Zendesk),
                            this.GetBlock(FeedType.Powershell),
                            this.GetBlock(FeedType.Ansible),
                            this.GetBlock(FeedType.Chef),
                            this.GetBlock(FeedType.Chocolatey)
                        )
                        {
                            Class = "template-container"
                        }
                    ),
                    new TitledContainer(
                        Localization.CreateNewFeedPage.FeedTypes.Containers,
                        new LinkBoxCollection(
                            this.GetBlock(FeedType.Helm),
                            this.GetBlock(FeedType.Docker)
                        )
                        {
                            Class = "template-container"
                        }
                    ),
                    new TitledContainer(
                        Localization.CreateNewFeedPage.FeedTypes.Other,
                        new LinkBoxCollection(
                            this.GetBlock(FeedType.Debian),
                            this.GetBlock(FeedType.Conda)
                        )
                        {
                            Class = "template-container"
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Feed types that GetBlock has rendered, seeded with ProGet. Being a SortedSet, it keeps
        /// each type once, ordered by the enum's sort order, however many times a type is
        /// requested.
        /// </summary>
        private readonly SortedSet<FeedType> added = new SortedSet<FeedType> { FeedType.ProGet };

        /// <summary>
        /// Turns one feed type into a modal link box; CreateChildControls calls it once per box as
        /// it builds the groups.
        /// </summary>
        private IconCharacterLinkBox GetBlock(FeedType feedType)
        {
            // FirstOrDefault gives null when no registered feed type matches, which the next check
            // turns into an exception.
            var feed = FeedTypeInfo.GetFeedTypes().FirstOrDefault(f => f.Type == feedType);
            if (feed is null)
            {
                throw new ArgumentOutOfRangeException($"{feedType} is an invalid FeedType for this page.");
            }
            
            // Recorded before the box is built; a repeated type leaves the set unchanged.
            this.added.Add(feedType);

            // The box shows the type's image icon, display name and description, and its link
            // opens CreateNewFeedModalPage for this type as a modal.
            return new IconCharacterLinkBox(LinkBoxIconType.Image, feed.IconUrl, CreateNewFeedModalPage.BuildUrl(feed.Type), feed.Name.Value, feed.Description).ToModalLink();
        }

        /// <summary>
        /// Rejects the request with a FeedAdmin denial unless WebUserContext reports that the user
        /// can create a feed in at least one feed group. UserInfo may be null, and then the
        /// exception carries a null user name.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (!WebUserContext.CanCreateFeedInAtLeastOneFeedGroup())
            {
                throw new SecuredTaskDeniedException(ProGetSecuredTask.FeedAdmin, WebUserContext.UserInfo?.Name);
            }
        }
        
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/feeds/createnewfeedpage.cs.css"));
            // The dark-mode stylesheet is added alongside the base one, never in place of it.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/feeds/createnewfeedpage.cs.darkmode.css"));
            }
        }
    }
}
