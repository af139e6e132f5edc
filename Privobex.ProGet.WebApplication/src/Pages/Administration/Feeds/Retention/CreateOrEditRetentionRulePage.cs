/*
 * Builds the modal page that creates a feed retention rule or, when a sequence number is given,
 * edits an existing one. The rule's settings travel as a JSON object in a hidden input:
 * CreateChildControls fills it from the stored rule or from defaults, and the page script works on
 * that input. On Save, CreateOrUpdate parses the JSON back and refuses any rule that would delete
 * every package, showing a warning panel instead. Otherwise it clears the fields that Docker or
 * Asset feeds do not use, writes the rule and closes the modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    [Privobex.Web.PageFree.PageTitle("Create Feed Retention Rule")]
    [Privobex.Web.PageFree.ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/feeds/retention/edit-rule")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageFeedRetention)]
    internal sealed class CreateOrEditRetentionRulePage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Identifies the feed the rule belongs to; it also serves as IScopedByFeed.FeedId.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Null when creating a new rule; otherwise selects the existing rule to load and is passed
        /// to the save call.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        public static string BuildUrl(int feedId, int? sequenceNumber = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditRetentionRulePage>(Arg(nameof(FeedId), feedId), Arg(nameof(SequenceNumber), sequenceNumber));
        }

        protected override void CreateChildControls()
        {
            // Holds the rule as a JSON string that the server writes on load and reads back on
            // postback, so its ID must match what the script entry point receives.
            AhHiddenInput ctlRuleConfig = new AhHiddenInput { ID = "ctlRuleConfig" };
            // Hidden at first; CreateOrUpdate makes it visible when the submitted rule would match
            // every package in the feed.
            Div ctlDeleteEverything = new Div(
                new P(new Img { Src = "/Resources/Images/Controls/delete-all-packages.png" }),
                new P("The rule you have specified would cause every package in the feed to be deleted. Let us know if this is what you actually want to do, and we may enable this behavior in a future version.")
            )
            {
                Visible = false,
                Style = "border: 1px solid darkred; margin-bottom: 50px; padding: 20px; border-radius: 5px; background-color: #ffbbbb; text-align: center;"
            };

            if (SequenceNumber != null)
            {
                this.Title = "Edit Feed Retention Rule";

                // First throws InvalidOperationException if the feed has no rule with this
                // sequence number.
                var rule = DB.FeedRetentionRules_GetRules(this.FeedId).First(r => r.Sequence_Number == this.SequenceNumber);

                // CSV columns become trimmed arrays with blank entries dropped, so "a, ,b" is sent
                // as ["a","b"], and a null column becomes an empty array.
                ctlRuleConfig.Value = PrivobexLib.Util.JavaScript.ToJson(
                    new
                    {
                        DeleteCached_Indicator = rule.DeleteCached_Indicator.ToString(),
                        DeletePrereleaseVersions_Indicator = rule.DeletePrereleaseVersions_Indicator.ToString(),
                        KeepVersions_Count = rule.KeepVersions_Count,
                        KeepUsedWithin_Days = rule.KeepUsedWithin_Days,
                        DeletePackageIds = (rule.DeletePackageIds_Csv ?? "").Split(',').Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                        KeepPackageIds = (rule.KeepPackageIds_Csv ?? "").Split(',').Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                        DeleteVersions = (rule.DeleteVersions_Csv ?? "").Split(',').Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                        KeepVersions = (rule.KeepVersions_Csv ?? "").Split(',').Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                        SizeTrigger_MBytes = rule.SizeTrigger_KBytes / 1024,
                        SizeExclusive_Indicator = rule.SizeExclusive_Indicator,
                        TriggerDownload_Count = rule.TriggerDownload_Count,
                        KeepConsumedWithin_Days = rule.KeepConsumedWithin_Days,
                        KeepIfActivelyConsumed_Indicator = rule.KeepIfActivelyConsumed_Indicator?.ToString(),
                        KeepPackageUsageRemoved_Days = rule.KeepPackageUsageRemoved_Days
                    }
                );
            }
            else
            {
                // Defaults for a new rule; the property names match those CreateOrUpdate reads
                // back.
                ctlRuleConfig.Value = PrivobexLib.Util.JavaScript.ToJson(
                    new
                    {
                        DeleteCached_Indicator = "Y",
                        DeletePrereleaseVersions_Indicator = "N",
                        KeepVersions_Count = (int?)10,
                        KeepUsedWithin_Days = (int?)null,
                        DeletePackageIds = new string[0],
                        KeepPackageIds = new string[0],
                        DeleteVersions = new string[0],
                        KeepVersions = new string[0],
                        SizeTrigger_MBytes = (long?)100,
                        SizeExclusive_Indicator = "Y",
                        TriggerDownload_Count = (int?)null,
                        KeepConsumedWithin_Days = (int?)null,
                        KeepIfActivelyConsumed_Indicator = "N",
                        KeepPackageUsageRemoved_Days = (int?)null
                    }
                );
            }

            // The warning box further down is shown only when IsRetentionInclused is false.
            var reportsInstalled = !LicensingInformation.IsRetentionInclused;
            // Null-conditional, so a missing feed leaves the type name null and both flags false.
            var feedTypeName = DB.Feeds_GetFeed(this.FeedId)?.FeedType_Name;
            var isDockerFeed = feedTypeName == "Docker";
            var isAssetFeed = feedTypeName == "Asset";

            // The feed object is disposed at the end of this method; it is used only to compute
            // the three flags below.
            using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // True only when SCA projects are turned off, the feed is a dev feed type and usage
            // records are on.
            var usesLegacySca = !ProGetConfig.Feeds.ScaProjectsEnabled && feed.IsDevFeedType && feed.FeedConfig.UsageRecordsEnabled;
            var usesRuleBasedSca = !feed.IsDevFeedType && feed.FeedConfig.UsageRecordsEnabled;
            var scaProjectReports = ProGetConfig.Feeds.ScaProjectsEnabled && feed is IPackageAnalyzerFeed;

            // The Save handler captures the controls and feed-type flags so the postback can
            // validate and store the rule with them.
            var okButton = new PostBackButtonLink("Save", () => this.CreateOrUpdate(ctlRuleConfig, ctlDeleteEverything, isDockerFeed, isAssetFeed));
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new Privobex.Web.Controls.SimpleHtml.P("Feed Retention is not available in ProGet Free. You can still configure and dry-run rules, but nothing will actually get deleted.")
                )
                {
                    Visible = reportsInstalled
                },

                ctlDeleteEverything,
                ctlRuleConfig,

                new KnockoutContainer(this)
                {
                    EntryPoint = $"CreateOrEditRetentionRulePage.Init",
                    InputArguments = new
                    {
                        ctlRuleConfig.ID,
                        isDockerFeed,
                        isAssetFeed,
                        usesLegacySca,
                        scaProjectReports,
                        usesRuleBasedSca
                    }
                },

                new ActionButtonContainer(
                    okButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty or null text becomes null; any other text goes to int.Parse, which throws on
        /// non-numeric input.
        /// </summary>
        private static int? NullParseInt(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return int.Parse(s);
        }

        private static long? NullParseLong(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return long.Parse(s);
        }

        /// <summary>
        /// Joins a JSON array of strings into one comma-separated value, e.g. [" a ", "", "b"]
        /// becomes "a,b". Returns null when the property is not an array, the array is empty or
        /// every entry is blank, and throws InvalidDataException when an element is not a string.
        /// </summary>
        private static string ParseIdList(Newtonsoft.Json.Linq.JProperty p)
        {
            var array = p.Value as Newtonsoft.Json.Linq.JArray;
            if (array == null)
                return null;

            if (array.Count == 0)
                return null;

            var builder = new System.Text.StringBuilder();
            foreach (var item in array)
            {
                if (item.Type != Newtonsoft.Json.Linq.JTokenType.String)
                    throw new System.IO.InvalidDataException();

                var s = item.Value<string>().Trim();
                if (s.Length > 0)
                {
                    builder.Append(s);
                    builder.Append(',');
                }
            }

            if (builder.Length == 0)
                return null;

            // Drops the trailing comma left by the loop.
            return builder.ToString(0, builder.Length - 1);
        }

        /// <summary>
        /// Reads every field from the JSON in the hidden input, checks that the rule would not
        /// delete everything, adjusts fields by feed type and saves.
        /// </summary>
        private void CreateOrUpdate(AhHiddenInput ctlRuleConfig, Div ctlDeleteEverything, bool isDockerFeed, bool isAssetFeed)
        {
            var data = Newtonsoft.Json.Linq.JObject.Parse(ctlRuleConfig.Value);
            YNIndicator deletePrereleaseVersions = (YNIndicator)(string)data.Property(nameof(FeedRetentionRules_Extended.DeletePrereleaseVersions_Indicator));
            var keepVersionsCount = NullParseInt((string)data.Property(nameof(FeedRetentionRules_Extended.KeepVersions_Count)));
            var keepUsedWithinDays = NullParseInt((string)data.Property(nameof(FeedRetentionRules_Extended.KeepUsedWithin_Days)));
            YNIndicator deleteCached = (YNIndicator)(string)data.Property(nameof(FeedRetentionRules_Extended.DeleteCached_Indicator));
            var deletePackageIds = ParseIdList(data.Property("DeletePackageIds"));
            var keepPackageIds = ParseIdList(data.Property("KeepPackageIds"));
            var deleteVersions = ParseIdList(data.Property("DeleteVersions"));
            var keepVersions = ParseIdList(data.Property("KeepVersions"));
            // A missing or empty size stays null, because multiplying a null long? gives null; 100
            // MB becomes 102400 KB.
            var sizeTrigger = NullParseLong((string)data.Property("SizeTrigger_MBytes"))
                * 1024;
            var triggerDownloadCount = NullParseInt((string)data.Property(nameof(FeedRetentionRules_Extended.TriggerDownload_Count)));
            var keepDownloadedWithinDays = NullParseInt((string)data.Property(nameof(FeedRetentionRules_Extended.KeepConsumedWithin_Days)));
            // Blank or missing text gives null instead of a Y/N value.
            YNIndicator? keepIfActivelyDownloaded = string.IsNullOrWhiteSpace((string)data.Property(nameof(FeedRetentionRules_Extended.KeepIfActivelyConsumed_Indicator)))
                ? (YNIndicator?)null
                : (YNIndicator)(string)data.Property(nameof(FeedRetentionRules_Extended.KeepIfActivelyConsumed_Indicator));
            var keepPackageUsageRemovedDays = NullParseInt((string)data.Property(nameof(FeedRetentionRules_Extended.KeepPackageUsageRemoved_Days)));
            // True when no criterion narrows the rule. For Asset feeds, prerelease, cached and
            // version settings do not count; for Docker and Asset feeds, a keep-versions count
            // does not count. In that case the warning is shown and nothing is saved.
            if((deletePrereleaseVersions == YNIndicator.No || isAssetFeed)
                && (deleteCached == YNIndicator.No || isAssetFeed)
                && (keepVersionsCount == null || isDockerFeed || isAssetFeed)
                && keepUsedWithinDays == null
                && sizeTrigger == null
                && String.IsNullOrWhiteSpace(deletePackageIds)
                && String.IsNullOrWhiteSpace(keepPackageIds)
                && (String.IsNullOrWhiteSpace(deleteVersions) || isAssetFeed)
                && (String.IsNullOrWhiteSpace(keepVersions) || isAssetFeed)
                && triggerDownloadCount == null
                && keepDownloadedWithinDays == null
                && keepIfActivelyDownloaded != (YNIndicator)true
                && keepPackageUsageRemovedDays == null
            )
            {
                ctlDeleteEverything.Visible = true;

                return;
            }

            // Docker feeds never store a keep-versions count, and when prerelease versions are
            // deleted the version lists are dropped.
            if (isDockerFeed)
            {
                keepVersionsCount = null;
                if (deletePrereleaseVersions == (YNIndicator)true) //ignore versions
                {
                    deleteVersions = null;
                    keepVersions = null;
                }
            }

            // Asset feeds store no prerelease, cached or version criteria whatever the form sent.
            if(isAssetFeed)
            {
                deletePrereleaseVersions = (YNIndicator)false;
                keepVersionsCount = null;
                deleteCached = (YNIndicator)false;
                deleteVersions = null;
                keepVersions = null;
            }

            DB.FeedRetentionRules_CreateOrUpdateRule(
                this.FeedId,
                deletePrereleaseVersions,
                deleteCached,
                keepVersionsCount,
                keepUsedWithinDays,
                deletePackageIds,
                keepPackageIds,
                deleteVersions,
                keepVersions,
                sizeTrigger,
                (YNIndicator)(string)data.Property(nameof(FeedRetentionRules_Extended.SizeExclusive_Indicator)),
                triggerDownloadCount,
                this.SequenceNumber,
                keepDownloadedWithinDays,
                keepIfActivelyDownloaded,
                keepPackageUsageRemovedDays
            );
            // Runs only after a successful save; the delete-everything case returned earlier and
            // leaves the modal open.
            this.CloseModalWindow(false);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/feeds/retention/createoreditretentionrulepage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/feeds/retention/createoreditretentionrulepage.cs.js"));
        }
    }
}
