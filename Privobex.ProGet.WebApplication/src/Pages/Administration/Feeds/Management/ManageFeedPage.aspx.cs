/*
 * Renders the administration page for one feed and serves the Ajax data calls behind its tabs.
 * CreateChildControls loads the feed, works out which feature sections apply to its type, gathers
 * dashboard statistics, and hands a Knockout client one argument object: initial data plus URLs of
 * other pages and of this class's static Ajax methods. The client then calls those methods to
 * fetch anonymous-object data for properties, connectors, variables, retention rules, filters and
 * vulnerability sources, or to toggle the active flag and delete variables. Each Ajax method
 * checks permissions in its own body before touching data, and the methods share no state beyond
 * the ids they are passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.Extensibility.PackageAccessRules;
using Privobex.Extensibility.PackageFilters;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Variables;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Variables;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.ClientResources.PrivobexLibWebCR;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    /// <summary>
    /// The page is served at this canonical path and requires the ManageFeed task; the Ajax methods
    /// below repeat their own checks because they are reached by separate requests.
    /// </summary>
    [CanonicalUrl("/administration/feeds/manage-feed")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class ManageFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Produces a link whose FeedId argument binds back to the FeedId query-string property
        /// when the page is requested.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ManageFeedPage>(Arg("FeedId", feedId));

        /// <summary>
        /// The three names listed here also appear as keys in the dictionary that GetFeedProperties
        /// returns.
        /// </summary>
        private static readonly string[] SettableFeedProperties = new[] { "Feed_Name", "Feed_Description", "Active_Indicator" };

        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Exposes the feed scope as a nullable id, so the scoping machinery always sees this
        /// page's feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        protected override void CreateChildControls()
        {
            // An anonymous user without ManageFeed rights for this feed gets a page with no child
            // controls instead of an error.
            if (WebUserContext.IsAnonymous && !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, this.FeedId))
                return;

            // The feed object is disposed once the controls are built; later Ajax calls reload the
            // feed by id rather than reusing this instance.
            using (var feed = Feed.GetFeed(this.FeedId))
            {
                if (feed == null)
                    throw new ArgumentException("Invalid feed ID.");

                // Browse data is computed through the feed-type-specific factory and passed to the
                // client unchanged as browseData.
                var feedBrowseData = UnifiedFeedDataFactory.Create(feed).GetBrowseData(feed);

                bool? hasUpstreamConnectors = false;
                bool? supportsPackageFiltering = false;
                bool? supportsLicenseFiltering = false;
                // For these feed types, filtering support depends on whether any extension
                // components of the matching base class are loaded; other types get a fixed answer
                // from their type alone.
                if (feed.FeedType == FeedType.NuGet || feed.FeedType == FeedType.Maven || feed.FeedType == FeedType.Universal || feed.FeedType == FeedType.Upack || feed.FeedType == FeedType.Maven3)
                {
                    hasUpstreamConnectors = false;
                    supportsPackageFiltering = ExtensionsManager.GetComponentsByBaseClass<PackageFilter>().Any();
                    supportsLicenseFiltering = ExtensionsManager.GetComponentsByBaseClass<PackageAccessRule>().Any();
                }
                else
                {
                    supportsPackageFiltering = feed.FeedType == FeedType.npm || feed.FeedType == FeedType.RubyGems;
                    // License filtering covers npm, RubyGems, Bower and Docker here, while package
                    // filtering covers only npm and RubyGems.
                    supportsLicenseFiltering = feed.FeedType == FeedType.npm || feed.FeedType == FeedType.RubyGems || feed.FeedType == FeedType.Bower || feed.FeedType == FeedType.Docker;
                }

                this.Title = $"Manage {feed.FeedName} Feed";
                // Builds pie-chart entries such as a label of "Name (size)" with the raw byte
                // total as the value; a null total is shown as zero in the label but stays null in
                // value.
                var largestPackages = DB.Dashboards_GetLargestPackages(this.FeedId).Select(p => new { label = $"{p.Package_Name} ({WUtil.FormatSize(p.Total_Size ?? 0)})", value = p.Total_Size });
                // Each assessment type becomes a chart slice; "Unassessed" gets a fixed grey, a
                // custom color is rendered as six hex digits (255 gives "#0000ff"), and anything
                // else gets a null color.
                var vulnerableFeeds = new DB.Context(false).Dashboards_GetFeedVulnerabilityAssessments(this.FeedId)
                        .Select(a => new
                        {
                            label = $"{a.AssessmentType_Name} ({a.Vulnerability_Count})",
                            color = a.AssessmentType_Name == "Unassessed" ? "#A6ADB6" : (a.Custom_Color != null) ? "#" + a.Custom_Color.Value.ToString("x6") : null,
                            value = a.Vulnerability_Count ?? 0
                        });

                // Picks this feed's entry from the dashboard info, or null when the feed is not
                // listed, which the size fields below turn into zero.
                var feedInfo = DB.Dashboards_GetDashboardInfo(1, true).DashboardFeeds.FirstOrDefault(f => f.Feed_Id == this.FeedId);

                // The property names of InputArguments are what the client script started at
                // EntryPoint receives, so renaming one changes what the client sees.
                this.MainContent.Add(
                    new KnockoutContainer(this)
                    {
                        InputArguments = new
                        {
                            // shared
                            feedId = this.FeedId,
                            getPropertiesUrl = GetFeedProperties(this.FeedId),
                            getConnectorsUrl = GetFeedConnectors(this.FeedId),
                            getVariablesUrl = GetVariables(this.FeedId),
                            getRetentionRulesUrl = GetRetentionRules(this.FeedId),
                            getLicenseFiltersUrl = GetLicenseFilters(this.FeedId),
                            getFeedAdaptersUrl = GetFeedAdapters(this.FeedId),
                            getPackageFiltersUrl = GetPackageFilters(this.FeedId),
                            getPackageAccessRulesUrl = GetPackageAccessRules(this.FeedId),
                            getFeedVulnerabilitySourcesUrl = GetFeedVulnerabilitySources(this.FeedId),
                            addVulnerabilitySourceUrl = AddFeedVulnerabilitySourcePage.BuildUrl(this.FeedId),
                            deleteVulnerabilitySourceUrl = Ajax.GetUrl(new Func<int, object>(GetFeedVulnerabilitySources)),
                            createOrEditRetentionRuleUrl = CreateOrEditRetentionRulePage.BuildUrl(this.FeedId),
                            getRetentionRulesDataUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetRetentionRules)),
                            addVariableUrl = CreateOrEditVariablePage.BuildUrl(this.FeedId),
                            getVariablesDataUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetVariables)),
                            deleteVariableUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Action<int>(DeleteVariable)),
                            deleteConnectorUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetFeedConnectors)),
                            deleteLicenseFilterUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetLicenseFilters)),
                            manageLicenseFilterUrl = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenseRules, feed.FeedId) ? LicenseRulesOverviewPage.BuildUrl(this.FeedId) : "",
                            editLicenseFilterUrl = "",
                            addPackageFilterUrl = CreatePackageFilterPage.BuildUrl(this.FeedId),
                            addPackageAccessRuleUrl = SelectPackageAccessRulePage.BuildUrl(this.FeedId),
                            deleteFeedAdapterUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetFeedAdapters)),
                            deletePackageFilterUrl = Ajax.GetUrl(new Func<int, object>(GetPackageFilters)),
                            deletePackageAccessRuleUrl = Ajax.GetUrl(new Func<int, object>(GetPackageAccessRules)),
                            addConnectorUrl = AddFeedConnectorPage.BuildUrl(this.FeedId),
                            hasLicenseFiltering = supportsLicenseFiltering,
                            hasPackageFiltering = supportsPackageFiltering,
                            hasUpstreamConnectors = hasUpstreamConnectors,
                            hasDockerSettings = SharedConfig.UseSqlServer && ProGetConfig.Web.PrereleaseFeaturesEnabled,
                            deleteFeedUrl = DeleteFeedPage.BuildUrl(this.FeedId),
                            toggleActiveIndicatorUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Action<int, bool>(ToggleActiveIndicator)),
                            // used in statistics tab
                            packageSizeData = largestPackages,
                            vulnerabilityData = vulnerableFeeds,
                            feedTotalSize = (feedInfo?.Feed_Size - feedInfo?.Cache_Size) ?? 0,
                            feedCacheSize = feedInfo?.Cache_Size ?? 0,
                            feedTotalSizeFormatted = WUtil.FormatSize((feedInfo?.Feed_Size - feedInfo?.Cache_Size) ?? 0),
                            feedCacheSizeFormatted = WUtil.FormatSize(feedInfo?.Cache_Size ?? 0),
                            // used in details tab
                            hasExtensions = ExtensionsManager.GetExtensions().Any(),
                            hasClientConfiguration = feed is ISyncFeed,
                            replicationUrl = ReplicationOverviewPage.BuildUrl(),
                            migrateLegacyUrl = MigrateLegacyNuGetFeedPage.BuildUrl(this.FeedId),
                            verifyFeedUrl = VerifyFeedPage.BuildUrl(this.FeedId),
                            useLegacyUrl = ConfigureDebianRepositoryPage.BuildUrl(this.FeedId),
                            browseData = feedBrowseData
                        },
                        AdditionalDependencies =
                        {
                            Resources.ClientResources.dp_clipboardbox.dp_clipboardbox_js,
                            Resources.ClientResources.dp_piechart.dp_piechart_js,
                            knockout_modal
                        },
                        EntryPoint = "ManageFeedPage.Init"
                    }
                );
            }
        }

        /// <summary>
        /// Ajax endpoint for the client's active/inactive switch; it validates ManageFeed for the
        /// given feed before writing.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static void ToggleActiveIndicator(int feedId, bool active)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // The bool is cast to the Y/N indicator type, and only the active flag is given a
            // value; the name and description arguments are null.
            DB.Feeds_SetFeedProperty(feedId, null, null, (YNIndicator)active);
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetFeedAdapters(int feedId)
        {
            // Each adapter row is reduced to its name, the display name of its type code, and an
            // empty escape field.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            return DB.FeedAdapters_GetFeedAdapters(feedId)
                .Select(
                    f => new
                    {
                        typeName = f.FeedAdapter_Name,
                        adapterTypeName = FeedAdapterTypes.GetName(f.FeedAdapterType_Code),
                        escape = ""
                    }
                );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetPackageFilters(int feedId)
        {
            // Returns one row per package filter; deleteUrl is keyed by feed id and sequence
            // number, so the sequence identifies the filter within its feed.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            var filters = DB.FeedPackageFilters_GetPackageFilters(feedId);

            var result = from f in filters
                         select new
                         {
                             typeName = f.PackageFilter_Name,
                             sequence = f.Sequence_Number,
                             deleteUrl = DeletePackageFilterPage.BuildUrl(f.Feed_Id, f.Sequence_Number)
                         };

            return result;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetPackageAccessRules(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // Access rules come from the feed's extended configuration rather than a dedicated
            // query, and are shaped the same way as package filters.
            var filters = DB.Feeds_GetExtendedConfiguration(feedId).FeedPackageAccessRules;

            var result = from f in filters
                         select new
                         {
                             typeName = f.PackageAccessRule_Name,
                             sequence = f.Sequence_Number,
                             deleteUrl = DeletePackageAccessRulePage.BuildUrl(f.Feed_Id, f.Sequence_Number)
                         };

            return result;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetLicenseFilters(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // The null second argument is passed through as is; every returned rule is rendered
            // below.
            var licenseFilters = DB.LicenseRules_GetLicenseRules(feedId, null);

            var result = from r in licenseFilters
                         select (r.Allow_Indicator ? (object)InfoBlock.Success(r.License_External_Id) : InfoBlock.Error(r.License_External_Id)).ToString();

            return result;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetRetentionRules(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // Rules are sorted by sequence number so the client lists them in evaluation order,
            // each with edit and delete links keyed by feed id and sequence.
            var retentionRules = DB.FeedRetentionRules_GetRules(feedId)
                .OrderBy(r => r.Sequence_Number)
                .Select(
                    r => new
                    {
                        sequence = r.Sequence_Number,
                        description = GetRuleDescription(r),
                        editUrl = CreateOrEditRetentionRulePage.BuildUrl(r.Feed_Id, r.Sequence_Number),
                        deleteUrl = DeleteRetentionRulePage.BuildUrl(r.Feed_Id, r.Sequence_Number)
                    }
                );

            return retentionRules;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetVariables(int feedId)
        {
            // Variable access is checked through VariableSecurity rather than the ManageFeed task
            // used by the other endpoints.
            VariableSecurity.ValidateManagePermissions(feedId);

            // Each stored variable is paired with a ProGetVariable wrapper: the id, raw
            // unprocessed value and sensitivity come from the stored record, the name from the
            // wrapper.
            var variables = DB.Variables_GetVariablesForScope(feedId)
                .Select(v => new { var = v, v = new ProGetVariable(v) })
                .Select(
                    a => new
                    {
                        variableId = a.var.Id,
                        variableTypeName = a.v.Variable_Name,
                        rawValue = a.var.UnprocessedValue,
                        isSensitive = a.var.Sensitive,
                        editURL = CreateOrEditVariablePage.BuildUrl(a.var.Id)
                    }
                );

            return variables;
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteVariable(int variableId)
        {
            // The variable is looked up first so the permission check can use the feed it belongs
            // to; an unknown id returns quietly without any check or delete.
            var variable = DB.Variables_GetVariable(variableId);

            if (variable == null)
                return;

            VariableSecurity.ValidateManagePermissions(variable.Feed_Id);
            DB.Variables_DeleteVariable(variableId);
        }

        /// <summary>
        /// Yields one HTML fragment per criterion set on the rule, in a fixed order; free-text CSV
        /// values are HTML-encoded before being inserted, while the numeric values are written
        /// directly.
        /// </summary>
        private static IEnumerable<string> GetRetentionRuleItemDescriptions(FeedRetentionRules_Extended rule)
        {
            if (rule.DeleteCached_Indicator)
                yield return $"<b>cached connector</b> packages";

            if (rule.DeletePrereleaseVersions_Indicator)
                yield return $"<b>prerelease</b> packages";

            if (!string.IsNullOrWhiteSpace(rule.DeletePackageIds_Csv))
                yield return $"matching <b>{HttpUtility.HtmlEncode(rule.DeletePackageIds_Csv)}</b>";

            if (!string.IsNullOrWhiteSpace(rule.KeepPackageIds_Csv))
                yield return $"<i>not</i> matching <b>{HttpUtility.HtmlEncode(rule.KeepPackageIds_Csv)}</b>";

            if (rule.KeepUsedWithin_Days != null)
                yield return $"not requested for <b>{rule.KeepUsedWithin_Days} days</b>";

            if (rule.KeepVersions_Count != null)
                yield return $"all except the most recent <b>{rule.KeepVersions_Count} versions</b>";

            if (rule.TriggerDownload_Count != null)
                yield return $"with fewer than <b>{rule.TriggerDownload_Count} downloads</b>";

            if (!string.IsNullOrWhiteSpace(rule.DeleteVersions_Csv))
                yield return $"matching <b>{HttpUtility.HtmlEncode(rule.DeleteVersions_Csv)}</b>";

            if (!string.IsNullOrWhiteSpace(rule.KeepVersions_Csv))
                yield return $"<i>not</i> matching <b>{HttpUtility.HtmlEncode(rule.KeepVersions_Csv)}</b>";
        }

        /// <summary>
        /// Combines the criteria fragments with a trigger phrase that says how far deletion goes,
        /// returning both for the client to assemble into a sentence.
        /// </summary>
        private static object GetRuleDescription(FeedRetentionRules_Extended rule)
        {
            bool hasSizeTrigger = rule.SizeTrigger_KBytes != null;

            string triggerText;
            if (hasSizeTrigger)
            {
                // The stored size is in kilobytes and is multiplied by 1024 for FormatSize; for
                // example 2048 KB becomes 2,097,152 bytes. The exclusive flag chooses between
                // measuring only matching packages and the whole feed.
                if (rule.SizeExclusive_Indicator)
                    triggerText = $"until matching packages occupy <b>{WUtil.FormatSize(rule.SizeTrigger_KBytes.Value * 1024)}</b>";
                else
                    triggerText = $"until feed occupies <b>{WUtil.FormatSize(rule.SizeTrigger_KBytes.Value * 1024)}</b>";
            }
            else
            {
                // With no size trigger, matched packages are removed outright.
                triggerText = "from the feed";
            }

            // A rule with no criteria still gets a description: "every package" when it deletes
            // outright, "any package" when it deletes until a size is reached.
            return new
            {
                description = GetRetentionRuleItemDescriptions(rule).DefaultIfEmpty(hasSizeTrigger ? "<b>any</b> package" : "<b>every</b> package"),
                trigger = triggerText
            };
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetFeedVulnerabilitySources(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // All vulnerabilities are loaded once and grouped by source id, so counting per source
            // needs no further queries; a source with no entries gets an empty group and a count
            // of zero.
            var vulnerabilitiesBySource = DB.Vulnerabilities_GetVulnerabilities().ToLookup(v => v.VulnerabilitySource_Id);

            return new DB.Context(false).Feeds_GetVulnerabilitySources(feedId)
                .Select(
                    s => new
                    {
                        sourceId = s.VulnerabilitySource_Id,
                        sourceName = s.VulnerabilitySource_Name,
                        vulnerabilityCount = vulnerabilitiesBySource[s.VulnerabilitySource_Id].Count(),
                        deleteUrl = DeleteFeedVulnerabilitySourcePage.BuildUrl(feedId, s.VulnerabilitySource_Id)
                    }
                );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetFeedConnectors(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            // The feed is loaded only to reject an unknown id with an ArgumentException before
            // listing connectors.
            var feed = DB.Feeds_GetFeed(feedId);
            if (feed == null)
                throw new ArgumentException("Invalid feed ID.");

            // Each connector's filter CSV is split into include and exclude lists for display.
            var feedConnectors =
                from c in DB.Feeds_GetFeedConnectors(feedId)
                let filters = ParseConnectorFilters(c.Filter_Csv)
                select
                    new
                    {
                        // The edit link is offered only to users allowed to add connectors; others
                        // get null and see no edit action.
                        selectValue = c.Connector_Id.ToString(),
                        connectorUrl = c.Connector_Url,
                        connectorName = c.GetDisplayName(),
                        includeFilters = filters.Item1, // allowlist
                        excludeFilters = filters.Item2, // blocklist

                        editUrl = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddConnector) ? CreateOrEditConnectorPage.BuildUrl(c.Connector_Id) : null,
                        deleteUrl = DeleteFeedConnectorPage.BuildUrl(feedId, c.Connector_Id)
                    };

            return feedConnectors;
        }

        /// <summary>
        /// Splits a comma list into include and exclude patterns; "!" marks an exclude. For
        /// "Foo*,!Bar,!" the includes are ["Foo*"] and the excludes ["Bar"], because a bare "!"
        /// strips to nothing and is dropped. Null or blank input gives includes ["*"] and no
        /// excludes.
        /// </summary>
        private static Tuple<IEnumerable<string>, IEnumerable<string>> ParseConnectorFilters(string filterText)
        {
            // Only the whole string is trimmed, not each token, so a token like " !x" does not
            // start with "!" and counts as an include.
            var tokens = (filterText ?? string.Empty).Trim().Split(',').Where(f => !string.IsNullOrWhiteSpace(f));

            // These queries are lazy and re-split the text each time they are enumerated.
            var includes = tokens.Where(f => !f.StartsWith("!"));
            var excludes = tokens.Where(f => f.StartsWith("!")).Select(f => new { full = f, stripped = f.Substring(1).Trim() }).Where(a => !string.IsNullOrWhiteSpace(a.stripped)).Select(a => a.stripped);

            return Tuple.Create(
                includes.DefaultIfEmpty("*"),
                excludes
            );
        }

        /// <summary>
        /// Returns a dictionary keyed by property name; most values are wrapped so the client gets
        /// the value, a configure-page URL for this feed, and a flag to open it in a modal.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetFeedProperties(int feedId)
        {
            // A null buildUrl yields a null configureUrl, which is how read-only entries are
            // marked while still using the modal shape.
            object modal(object value, Func<int, string> buildUrl)
            {
                return new
                {
                    text = value,
                    configureUrl = buildUrl?.Invoke(feedId),
                    modal = true
                };
            }

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            var feed = DB.Feeds_GetFeed(feedId);
            if (feed == null)
                throw new ArgumentException("Invalid feed ID.");

            var actualFeed = Feed.GetFeed(feed);
            // The configured base URL wins; otherwise the scheme, host and port of the current
            // request are used, and an empty string if neither exists.
            var baseUrl = AH.CoalesceString(ProGetConfig.Web.BaseUrl, HttpContextThatWorksOnLinux.Current?.Request?.Url?.GetLeftPart(UriPartial.Authority)) ?? string.Empty;
            // A trailing slash on the base is removed and the feed name is escaped, so a feed
            // named "My Feed" appears as "My%20Feed" in the replication path.
            var feedUrl = $"{baseUrl.TrimEnd('/')}/api/feed-replication/{Uri.EscapeDataString(feed.Feed_Name)}";

            // The NuGet-style types share extra settings below, and only they get a page for
            // changing the feed type.
            var supportsAllowUnknownLicenses = feed.FeedType_Name == FeedTypes.NuGet || feed.FeedType_Name == FeedTypes.Chocolatey || feed.FeedType_Name == FeedTypes.Deployment || feed.FeedType_Name == FeedTypes.PowerShell;
            var supportsDiskPath = feed.FeedType_Name == FeedTypes.Docker;

            var properties = new Dictionary<string, object>
            {
                { "Feed_Name", modal(feed.Feed_Name, RenameFeedPage.BuildUrl ) },
                { "Feed_Description", modal(feed.Feed_Description, SetFeedDescriptionPage.BuildUrl) },
                { "Cache_Connectors_Indicator", modal(feed.Cache_Connectors_Indicator, ConfigureCachingPage.BuildUrl) },
                { "DropPath_Text", modal(feed.DropPath_Text, SetDropPathPage.BuildUrl) }
            };

            // A feed stored with type name Upack is shown as Universal.
            properties.Add("FeedType_Name", modal((feed.FeedType_Name == nameof(FeedType.Upack)) ? "Universal" : feed.FeedType_Name, supportsAllowUnknownLicenses ? Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties.SetFeedTypePage.BuildUrl : (Func<int, string>)null));
            properties.Add("diskPath", GetFeedDiskPath(feed));
            // Gives the client a URL for this same method with the feed id appended, so it can
            // reload the properties after a modal closes.
            properties.Add("getPropertiesUrl", DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, object>(GetFeedProperties)) + "?feedId=" + feedId);
            properties.Add("clearCacheUrl", modal(feed.Feed_Id, ClearFeedCachePage.BuildUrl));
            properties.Add(
                "FeedSync",
                modal(
                    new {
                        SourceUrl = actualFeed.ReplicationConfiguration?.SourceUrl,
                        ClientMode = actualFeed.ReplicationConfiguration?.ClientMode.ToString(),
                        ServerMode = actualFeed.ReplicationConfiguration?.ServerMode.ToString(),
                        ActiveClient = actualFeed.ReplicationConfiguration?.ActiveClient ?? false,
                        ActiveServer = actualFeed.ReplicationConfiguration?.ActiveServer ?? false,
                        FeedUrl = feedUrl
                    },
                    ConfigureFeedSyncPage.BuildUrl
                )
            );
            // The package store column holds persisted XML, which is turned into a readable
            // description below.
            properties.Add("PackageStoreDescription", modal(GetPackageStoreDescription(feed.PackageStoreConfiguration_Xml), f => SetPackageStorePage.BuildUrl(f)));
            // Pairs the feed's own allow flags with the matching global settings so the client can
            // show both.
            properties.Add("BlockingPolicy", modal(new { DenyUnless_Indicators = feed.AllowUnknownLicenses_Indicator, ActualDenyUnless_Indicators = ProGetConfig.Feeds.AllowUnknownLicenseDownloads, DenyUnlessFree = feed.AllowUnassessedVulnerabilities_Indicator, ActualDenyUnlessFree = ProGetConfig.Feeds.AllowUnassessedVulnerabilityDownloads }, ConfigureBlockingPolicyPage.BuildUrl));

            // Bower feeds get no feed path override entry.
            if (feed.FeedType_Name != FeedTypes.Bower)
                properties.Add("FeedPathOverride_Text", modal(feed.FeedPathOverride_Text, SetFeedPathOverridePage.BuildUrl));

            if (supportsAllowUnknownLicenses)
            {
                var nugetConfig = NuGetFeedConfig.FromTable(feed);
                properties.Add("SymbolServer", modal(new { Enabled_Indicator = nugetConfig.SymbolServerEnabled, StripSymbolFiles_Indicator = nugetConfig.StripSymbolFiles, StripSourceCode_Indicator = nugetConfig.StripSourceCode }, ConfigureSymbolServerPage.BuildUrl));
                properties.Add("APIKey_Text", modal(nugetConfig.LegacyAPIKey, SetAPIKeyPage.BuildUrl));
                // With legacy versioning the re-index link is null, so the client offers no
                // re-index action.
                properties.Add("reIndexSymbolsUrl", nugetConfig.UseLegacyVersioning ? null : modal(feed.Feed_Id, ReIndexSymbolsPage.BuildUrl));
                properties.Add("Legacy_Indicator", nugetConfig.UseLegacyVersioning);
            }

            if (supportsDiskPath)
            {
                // Docker feeds read their settings from the feed row through DockerFeedConfig and
                // add blob storage and strict versioning entries.
                var dockerConfig = DockerFeedConfig.FromTable(feed);
                properties.Add("DockerBlobStorage", modal(new { SharedBlobStorage = dockerConfig.UseCommonBlobStorage, SharedBlobStorageLibrary = ProGetConfig.Storage.DockerBlobStorageLibrary }, ConfigureBlobStoragePage.BuildUrl));
                properties.Add("DockerSemverTags", modal(dockerConfig.EnableStrictVersioning, ConfigureVersioningPage.BuildUrl));
            }

            // The active flag is not edited through a modal page; the client changes it with
            // ToggleActiveIndicator instead.
            properties.Add(
                "Active_Indicator",
                new {
                    text = feed.Active_Indicator,
                    configureUrl = (string)null,
                    modal = false
                }
            );

            return properties;
        }

        /// <summary>
        /// Null or blank XML gives null. A file-system store is shown by its DisplayName attribute
        /// or else its type name, a package store by its own description as HTML, and any other
        /// object or any deserialization error by "unknown".
        /// </summary>
        private static string GetPackageStoreDescription(string config)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(config))
                    return null;

                var instance = Persistence.DeserializeFromPersistedObjectXml(config);
                if (instance is FileSystem fsb)
                    return fsb.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? fsb.GetType().Name;

                if (instance is PackageStore store)
                    return store.GetDescription().ToHtml();

                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Opens the feed only to read its storage path and disposes it straight after.
        /// </summary>
        private static string GetFeedDiskPath(Privobex.ProGet.Data.Tables.Feeds feed)
        {
            using (var feed2 = Feed.GetFeed(feed))
            {
                return feed2.StoragePath;
            }
        }
    }
}
