/*
 * Edits the global default for downloading packages with unknown licenses, along with per-feed
 * exceptions to it. The page reloads the feed cache and counts a feed as overriding only when its
 * own indicator is set and differs from the global setting; those feeds seed the allow and block
 * tag lists. Only the list that opposes the chosen global rule is shown. Saving stores the global
 * rule, then rewrites every feed's indicator in one transaction and invalidates the cache.
 */
using System.Linq;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("Manage Default License Rules")]
    [CanonicalUrl("/licenses/manage-default")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    internal sealed class ManageDefaultLicenseRulesPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageDefaultLicenseRulesPage>();

        protected override void CreateChildControls()
        {
            // Invalidating first makes the page read current feed settings rather than cached
            // ones.
            FeedCache.Invalidate();
            var globalAllow = ProGetConfig.Feeds.AllowUnknownLicenseDownloads;
            // A null indicator falls back to the global value, so inheriting feeds never count;
            // with global allow, a feed set to Y is not overridden but one set to N is.
            var overriddenFeeds = FeedCache.GetFeeds().Where(f => (f.AllowUnknownLicenses_Indicator ?? globalAllow) != globalAllow).ToList();

            var ddlRule = new Select(
                new Option("Allow downloads by default", "allow"),
                new Option("Block downloads by default", "block")
            )
            {
                SelectedValue = globalAllow ? "allow" : "block"
            };

            // Starts checked only when at least one feed overrides the global rule.
            var chkOverride = new AhCheckboxInput("Override at feed-level")
            {
                Checked = overriddenFeeds.Count > 0
            };

            // Both boxes offer every feed name; the allow box is preselected with overriding Y
            // feeds, the block box with overriding N feeds.
            var ctlAllowFeeds = new TagTextBox2(
                FeedCache.GetFeeds().Select(f => f.Feed_Name),
                overriddenFeeds.Where(f => f.AllowUnknownLicenses_Indicator == YNIndicator.Yes).Select(r => r.Feed_Name)
            );

            var ctlBlockFeeds = new TagTextBox2(
                FeedCache.GetFeeds().Select(f => f.Feed_Name),
                overriddenFeeds.Where(f => f.AllowUnknownLicenses_Indicator == YNIndicator.No).Select(r => r.Feed_Name)
            );

            var validator = new SimpleServerValidator(() =>
            {
                if (chkOverride.Checked)
                {
                    // Only checked when overriding is on; a feed named in both lists, ignoring
                    // case, fails validation.
                    if (ctlAllowFeeds.SelectedTags.Any(f => ctlBlockFeeds.SelectedTags.Contains(f, System.StringComparer.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Cannot allow and block in the same feed.");
                }
                return true;
            });

            var saveButton = new PostBackButtonLink("Save", () =>
            {
                ProGetConfig.Feeds.AllowUnknownLicenseDownloads = ddlRule.SelectedValue == "allow";

                using (var context = new Context())
                {
                    context.BeginTransaction();

                    foreach (var feed in FeedCache.GetFeeds())
                    {
                        string allowUnknownLicenses;
                        // With overriding off, every feed is written an empty indicator. Otherwise
                        // only the list opposing the rule is consulted: under block, a feed in the
                        // allow list gets Y, and its entry in the block list is ignored.
                        if (!chkOverride.Checked)
                            allowUnknownLicenses = "";
                        else if (ddlRule.SelectedValue == "block" && ctlAllowFeeds.SelectedTags.Contains(feed.Feed_Name))
                            allowUnknownLicenses = "Y";
                        else if (ddlRule.SelectedValue == "allow" && ctlBlockFeeds.SelectedTags.Contains(feed.Feed_Name))
                            allowUnknownLicenses = "N";
                        else
                            allowUnknownLicenses = "";

                        // Every feed is written, so exceptions dropped from the lists are removed
                        // too.
                        context.Feeds_SetFeedProperty(
                            feedId: feed.Feed_Id,
                            AllowUnknownLicenses_Indicator: allowUnknownLicenses
                        );
                    }

                    context.CommitTransaction();
                    // Invalidated after commit so later cache reads see the new indicators.
                    FeedCache.Invalidate();

                    this.CloseModalWindow(true);
                }
            });

            // The outer Hideable shows the feed lists only when overriding is checked; each inner
            // one shows just the list that opposes the selected rule.
            this.MainContent.Add(
                InfoBox.Info(
                    new P("These rules will apply to packages with licenses that you don't have an explicit rule defined for. ")
                ),
                new SlimFormField("Global Rule:", ddlRule, new Div(chkOverride), validator),
                new Hideable(
                    new Div(
                        new Hideable(new SlimFormField("Allow in feeds:", ctlAllowFeeds)).With(Hideable.ShowIf(ddlRule, "block")),
                        new Hideable(new SlimFormField("Block in feeds:", ctlBlockFeeds)).With(Hideable.ShowIf(ddlRule, "allow"))
                    )
                ).With(Hideable.ShowIfChecked(chkOverride)),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
