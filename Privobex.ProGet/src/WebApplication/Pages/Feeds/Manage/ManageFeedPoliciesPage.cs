/*
 * Renders a feed's policy editor and a summary of whether noncompliant packages are blocked from
 * download. A modal page lets the user change that blocking at feed level and, with the
 * policy-management right, at global level. A feed-level value, when set, overrides the global
 * setting, and the summary and the modal both follow that rule. Feeds that are neither package
 * feeds nor Docker feeds get only an error notice.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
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
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
[CanonicalUrl("/feed/manage/policies")]
internal sealed class ManageFeedPoliciesPage : ManageFeedPageBase, IScopedByFeed
{
    /// <summary>
    /// Puts the feed id in the `FeedId` query argument, matching the base class binding.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
        => HttpArgumentProvider.BuildUrl<ManageFeedPoliciesPage>(Arg("FeedId", feedId));

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // Clears the policy cache on every page build, before any branch, including the early
        // return for unsupported feeds.
        PolicyMan.InvalidateCache();

        this.Title = "Policies & Blocking for " + this.Feed.FeedName;

        // Only `IPackageFeed` and `DockerFeed` feeds continue past this point. Any other feed type
        // shows the error and returns.
        if (this.Feed is not IPackageFeed and not DockerFeed)
        {
            content.Controls.Add(
                InfoBox.Error(
                    new P($"Policies & Blocking are not usable on {this.Feed.FeedType} feeds.")
                )
            );
            return Task.CompletedTask;
        }

        var isFreeEdgeNode = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
        // The feed's indicator is used when set; otherwise the global setting applies. For
        // example, a null feed indicator with the global allow set to false gives No, so
        // `noncompliantsBlocked` is true.
        var noncompliantsBlocked = !(bool)(this.Feed.Data.AllowNoncompliant_Indicator ?? (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads);
        // On a free, edge or invalid license, the blocked headline shows "Blocked" struck through
        // followed by "Allowed".
        var summary = noncompliantsBlocked 
            ? isFreeEdgeNode 
                ? new H2(
                    "⛔ Noncompliant Packages are ",
                    new Element("s", "Blocked"), 
                    " Allowed"
                )
                : new H2("⛔ Noncompliant Packages are Blocked") 
            : new H2("⚠ Noncompliant Packages can be Downloaded");

        // The text reads "can be" when the feed's indicator equals the global value, and "is"
        // otherwise, which includes a null feed indicator.
        content.Controls.Add(
            new PoliciesEditor(this.FeedId),
            new CuteInfoBox(
                summary,
                new SimplePageControl(
                    new P(
                        "Noncompliant packages will ",
                        noncompliantsBlocked ? "be" : "not be",
                        " prevented from being downloaded from both the UI and API. This is configured at the global-level and ",
                        this.Feed.Data.AllowNoncompliant_Indicator == (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads ? "can be" : "is",
                        " configured at the feed-level"
                    ),
                    new P(new InfoBlock(InfoBlockType.Information, " ProGet Free Edition does not support download blocking. Although you can change this setting, it has no practical effect.") { Solid = false }) { Visible = isFreeEdgeNode },
                    new ActionButtonContainer(
                        new ButtonLink(
                            ConfigureDownloadBlockingPage.BuildUrl(this.FeedId),
                            "Change Blocking Settings"
                        ).ToModalLink()
                    )
                ),
                "stop.svg"
            )
            {
                // The summary card uses the Warning style when blocking is on and is hidden for
                // Docker feeds, which still get the policy editor.
                BoxType = noncompliantsBlocked ? InfoBoxType.Warning : InfoBoxType.Normal,
                Visible = this.Feed is not DockerFeed
            }
        );

        return Task.CompletedTask;
    }

    [ModalPage]
    [PageTitle("Configure Download Blocking")]
    [CanonicalUrl("/feed/manage/policies/blocking")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
    internal sealed class ConfigureDownloadBlockingPage : ProGetSimplePage, IScopedByFeed
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(FeedId feedId)
            => HttpArgumentProvider.BuildUrl<ConfigureDownloadBlockingPage>(Arg(nameof(FeedId), feedId));

        /// <summary>
        /// Builds the modal's two selectors and a save action that writes the feed-level setting
        /// and, when the user is authorized, the global setting.
        /// </summary>
        protected override void CreateChildControls()
        {
            var feed = Feed.GetFeed(this.FeedId);

            var ddlFeedSetting = new Select(
                new Option("Use Global Setting", ""),
                new Option("Block noncompliant packages", YNIndicator.No.ToString()),
                new Option("Allow noncompliant packages", YNIndicator.Yes.ToString())
            )
            {
                // A missing `Data` or a null indicator selects the empty value, which is the "Use
                // Global Setting" option.
                SelectedValue = feed.Data?.AllowNoncompliant_Indicator?.ToString() ?? string.Empty
            };

            var ddlGlobalSetting = new Select(
                new Option("Block noncompliant packages", YNIndicator.No.ToString()),
                new Option("Allow noncompliant packages", YNIndicator.Yes.ToString())
            )
            {
                // Casts the global boolean to `YNIndicator` so its text matches one of the two
                // option values.
                SelectedValue = ((YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads).ToString()
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    " ProGet Free Edition does not support download blocking. Although you can change this setting, it has no practical effect. To explore download blocking, you can ",
                    PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"),
                    ".")
                {
                    Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                new SlimFormField("Feed name:", this.FeedId.Name) { Category = "Feed Settings" },
                new SlimFormField("Feed setting:", ddlFeedSetting) { Category = "Feed Settings" },
                new SlimFormField("Global setting:", ddlGlobalSetting)
                {
                    Category = "Global Settings",
                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdminPolicyManage)
                },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save Changes", () =>
                    {
                        // The global field is hidden unless the user has `AdminPolicyManage`, and
                        // this check repeats that rule on save, leaving the global value unchanged
                        // for other users.
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdminPolicyManage))
                        {
                            ProGetConfig.Feeds.AllowNoncompliantDownloads = (bool)YNIndicator.Parse(ddlGlobalSetting.SelectedValue);
                        }

                        // TryParse yields null for the empty "Use Global Setting" value, which the
                        // procedure (coalesce) treats as no change.
                        DB.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            allowNoncompliant: YNIndicator.TryParse(ddlFeedSetting.SelectedValue)
                        );

                        // The feed and config caches are cleared after both writes, so later reads
                        // pick up the saved values before the modal closes.
                        FeedCache.Invalidate();
                        ProGetConfig.InvalidateCache();

                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
                
            );
        }
    }
}
