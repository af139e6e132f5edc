/*
 * Renders a feed's policies page: a box saying whether noncompliant package downloads are blocked
 * for the feed, then the feed's policies editor. The box's button opens the nested modal page.
 * That page edits the feed-level value and, for users allowed to manage global configuration, the
 * global default. Saving writes both values, clears the feed and configuration caches, and closes
 * the modal.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/policies")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
internal sealed class ManageFeedPoliciesPage : ManageFeedPageBase, IScopedByFeed
{
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedPoliciesPage>(Arg("FeedId", feedId));

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        bool isFreeEditionEdgeNode = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
        // The feed's own indicator wins when set; only when it is null does the global setting
        // apply, converted to YNIndicator so both sides share one type. The result is negated, so
        // with no feed value and a global setting of false, blockNc is true.
        var blockNc = (bool)!(this.Feed.Data.AllowNoncompliant_Indicator ?? (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads);

        // When blocking on a free or invalid license, "Blocked" is struck through before "Allowed"
        // because blocking has no effect there.
        var infoBox = blockNc ? isFreeEditionEdgeNode ? new H2("⛔ Noncompliant Packages are ", new Element("s", "Blocked"), " Allowed") : new H2("⛔ Noncompliant Packages are Blocked") : new H2("⚠ Noncompliant Packages can be Downloaded");

        this.Title = "Policies & Blocking for " + this.Feed.FeedName;

        // The text reads "can be" when the feed value equals the global value and "is" otherwise.
        // The box is styled as an error when blocking and as a warning when downloads are allowed.
        content.Controls.Add(
            new CuteInfoBox(
                infoBox,
                new SimplePageControl(
                    new P("Noncompliant packages will ", blockNc ? "be" : "not be", " prevented from being downloaded from both the UI and API. This is configured at the global-level and ", (this.Feed.Data.AllowNoncompliant_Indicator == (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads) ? "can be" : "is", " configured at the feed-level"),
                    new P(new InfoBlock(InfoBlockType.Warning, " ProGet Free Edition does not support download blocking. Although you can change this setting, it has no practical effect.") { Solid = false }) { Visible = isFreeEditionEdgeNode },
                    new ActionButtonContainer(
                        new ButtonLink(ConfigureDownloadBlockingPage.BuildUrl(this.FeedId), "Change Blocking Settings").ToModalLink()
                    )
                ),
                "stop.svg"
            )
            { BoxType = blockNc ? InfoBoxType.Error : InfoBoxType.Warning },
            new PoliciesEditor(this.FeedId)
        );

        return Task.CompletedTask;
    }

    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    [ModalPage]
    [PageTitle("Configure Download Blocking")]
    [CanonicalUrl("/feed/manage/policies/blocking")]
    internal sealed class ConfigureDownloadBlockingPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Read from the query string and marked required, so it must be set when the page object
        /// is created.
        /// </summary>
        [IdQueryStringArgument]
        public required FeedId FeedId { get; set; }

        /// <summary>
        /// Exposes the same id through the feed-scoping interface as a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ConfigureDownloadBlockingPage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // The empty-valued first option stands for an unset feed override and is selected when
            // the feed has no indicator or no data.
            var ddlFeedSetting = new Select(
                new Option("Use Global Setting", ""),
                new Option("Block noncompliant packages", YNIndicator.No),
                new Option("Allow noncompliant packages", YNIndicator.Yes)
            )
            {
                SelectedValue = feed.Data?.AllowNoncompliant_Indicator?.ToString() ?? ""
            };

            // There is no empty option here, because the global setting always holds a value.
            var ddlGlobalSetting = new Select(
                new Option("Block noncompliant packages", YNIndicator.No),
                new Option("Allow noncompliant packages", YNIndicator.Yes)
            )
            {
                SelectedValue = ((YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads).ToString()
            };

            // The free-edition notice appears only for free or invalid licenses. The global field
            // appears only for users who may manage global configuration.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, " ProGet Free Edition does not support download blocking. Although you can change this setting, it has no practical effect. To explore download blocking, you can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"), ".")
                { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                new SlimFormField("Feed name:", this.FeedId.Name) { Category = "Feed Settings" },
                new SlimFormField("Feed setting:", ddlFeedSetting) { Category = "Feed Settings" },
                new SlimFormField("Global setting:", ddlGlobalSetting) { Category = "Global Settings", Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGlobalConfiguration) },
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save Changes",
                        () =>
                        {
                            // The permission is checked again here, so the global setting is
                            // written only for users who were shown its field. Other users save
                            // the feed setting alone.
                            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGlobalConfiguration))
                            {
                                ProGetConfig.Feeds.AllowNoncompliantDownloads = (bool)YNIndicator.Parse(ddlGlobalSetting.SelectedValue);
                            }

                            // Only the eleventh argument carries a value: the parsed feed
                            // selection, or an empty string when it does not parse, as with the
                            // "Use Global Setting" option.
                            Data.DB.Feeds_SetFeedProperty(
                                this.FeedId,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                YNIndicator.TryParse(ddlFeedSetting.SelectedValue)?.ToString() ?? "",
                                null,
                                null,
                                null
                            );
                            // Both caches are cleared after the write so the policies page's
                            // summary reads the new feed and global values.
                            FeedCache.Invalidate();
                            ProGetConfig.InvalidateCache();
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
