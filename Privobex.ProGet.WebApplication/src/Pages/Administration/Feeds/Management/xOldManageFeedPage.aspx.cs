/*
 * Builds the legacy management page for one feed and serves the Ajax calls its client script uses
 * to refresh each panel. CreateChildControls loads the feed and decides which panels apply to its
 * type. It gathers dashboard sizes and vulnerability counts and hands everything to a Knockout
 * container whose entry point is ManageFeedPage.Init. Initial panel data comes from calling the
 * same static Ajax methods whose URLs are passed alongside, so the first render and later reloads
 * share one shape. Each Ajax method checks privileges itself before reading the database. Private
 * helpers turn stored retention rules, package store XML and scanner XML into display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using Privobex.Data;
using Privobex.Extensibility.PackageAccessRules;
using Privobex.Extensibility.PackageFilters;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Variables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Variables;
using Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Context = Privobex.ProGet.Data.DB.Context;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    /// <summary>
    /// The page answers at the manage-feed path and requires the legacy manage-feed task; the feed
    /// it works on is named by the FeedId query argument.
    /// </summary>
    [CanonicalUrl("/administration/feeds/manage-feed")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedLegacy)]
    internal sealed class xOldManageFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string argument named FeedId; BuildUrl writes that same name, so
        /// renaming either side breaks the link between them.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Exposes the feed ID to feed-scoped infrastructure; it is never null here because the
        /// property is a plain int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Produces this page's URL with the feed ID as its FeedId query argument.
        /// </summary>
        [Obsolete]
        public static string BuildUrl( int feedId ) => HttpArgumentProvider.BuildUrl<xOldManageFeedPage>( Arg( "FeedId", feedId ) );

        protected override void CreateChildControls()
        {
            // Rendering stops with no content only when both conditions hold: the user is
            // anonymous and also lacks the legacy manage task for this feed.
            if ( WebUserContext.IsAnonymous && !WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.ManageFeedLegacy, this.FeedId ) )
                return;

            // The using statement disposes the feed when the block ends, so everything that needs
            // the feed object must run inside this block.
            using ( var feed = global::Privobex.ProGet.Feeds.Feed.GetFeed( this.FeedId ) )
            {
                // An unknown ID fails the request with ArgumentException instead of rendering an
                // empty page.
                if ( feed == null )
                    throw new ArgumentException( "Invalid feed ID." );

                // The factory is chosen for this feed, and its browse data is passed to the client
                // unchanged as FeedDataModel.
                var factory = UnifiedFeedDataFactory.Create( feed );
                var unifiedData = factory.GetBrowseData( feed );

                // Package filters start off and are switched on only in the first branch below;
                // the other three flags are assigned in both branches, which the compiler needs
                // before they are read.
                bool enablePackageFilters = false;
                bool enableAccessRules;
                bool enableVirtualFeedEditing;
                bool enablePackageContainerScanners;

                // NuGet, ProGet, Maven and Universal feeds always get virtual feed editing and
                // scanners. Filters and access rules also require at least one installed extension
                // component of the matching base class.
                if ( feed.FeedType is ProGetFeedType.NuGet or ProGetFeedType.ProGet or ProGetFeedType.Maven or ProGetFeedType.Universal )
                {
                    enablePackageFilters = ExtensionsManager.GetComponentsByBaseClass<PackageFilter>().Any();
                    enableAccessRules = ExtensionsManager.GetComponentsByBaseClass<PackageAccessRule>().Any();
                    enableVirtualFeedEditing = true;
                    enablePackageContainerScanners = true;
                }
                else
                {
                    // For every other type, access rules apply only to the two Debian types.
                    // Virtual editing applies to Debian, ProGet Debian, PyPI and RPM, and scanners
                    // only to Container feeds.
                    enableAccessRules = feed.FeedType is ProGetFeedType.Debian or ProGetFeedType.ProGetDebian;
                    enableVirtualFeedEditing = feed.FeedType is ProGetFeedType.Debian or ProGetFeedType.ProGetDebian or ProGetFeedType.PyPI or ProGetFeedType.RPM;
                    enablePackageContainerScanners = feed.FeedType is ProGetFeedType.Container;
                }

                this.Title = "Manage " + feed.FeedName + " Feed";

                // Each label shows the package name plus its formatted size, with a null total
                // shown as zero. PackageSize keeps the raw nullable value.
                var topLargestPackagesData = DB.Dashboards_GetLargestPackages( this.FeedId )
                    .Select( 
                        p => new
                        {
                            PackageName = p.Package_Name + " (" + WUtil.FormatSize( p.Total_Size.GetValueOrDefault() ) + ")",
                            PackageSize = p.Total_Size
                        }
                    );
                // An assessment type named X with 3 vulnerabilities becomes the label "X (3)". The
                // Unassessed type always gets a fixed color. Other types get "#" plus their custom
                // color as six lowercase hex digits, so 0x00FF80 becomes "#00ff80", or null when
                // no custom color is set. A null count becomes 0.
                var topVulnerabilityAssessmentData = new Context( false ).Dashboards_GetFeedVulnerabilityAssessments( this.FeedId )
                    .Select( a => new
                    {
                        assessment = string.Format( "{0} ({1})", a.AssessmentType_Name, a.Vulnerability_Count ),
                        color = a.AssessmentType_Name == "Unassessed" ? "#A6ADB6" : a.Custom_Color == null ? null : "#" + a.Custom_Color.Value.ToString( "x6" ),
                        count = a.Vulnerability_Count.GetValueOrDefault()
                    } );

                // Picks this feed's row from the dashboard feed list. FirstOrDefault yields null
                // when the feed is absent, and the size values below then fall back to zero.
                var feedData = DB.Dashboards_GetDashboardInfo( 1, packageViewableBy: YNIndicator.Yes )
                    .DashboardFeeds
                    .FirstOrDefault( f => f.Feed_Id == this.FeedId );

                // Initial data for each panel is gathered by calling the Ajax methods directly,
                // and the reload URLs point at those same methods, so both return one shape; each
                // call repeats its own privilege check. FeedSize and FeedCachedSize hold Feed_Size
                // minus Cache_Size (500 minus 200 gives 300), while FeedHostedSize and
                // NetCacheSize hold Cache_Size; a missing dashboard row makes all four zero.
                // ManageLicenseRulesUrl is an empty string when the user may not manage license
                // filters for this feed.
                this.MainContent.Add(
                    new KnockoutContainer(this)
                    {
                        AdditionalDependencies =
                        {
                            dp_clipboardbox.dp_clipboardbox_js,
                            dp_piechart.dp_piechart_js,
                            PrivobexLibWebCR.knockout_modal
                        },
                        EntryPoint = "ManageFeedPage.Init",
                        InputArguments = new
                        {
                            FeedId = this.FeedId,
                            FeedProperties = GetFeedProperties( this.FeedId ),
                            FeedConnectorsData = GetFeedConnectors( this.FeedId ),
                            VariablesData = GetVariables( this.FeedId ),
                            RetentionRulesData = GetRetentionRules( this.FeedId ),
                            LicenseFiltersData = GetLicenseFilters( this.FeedId ),
                            PackageFiltersData = GetPackageFilters( this.FeedId ),
                            PackageAccessRulesData = GetPackageAccessRules( this.FeedId ),
                            FeedVulnerabilitySourcesData = GetFeedVulnerabilitySources( this.FeedId ),
                            FeedPackageContainerScannerData = GetPackageContainerScanners( this.FeedId ),

                            AddFeedVulnerabilitySourceUrl = AddFeedVulnerabilitySourcePage.BuildUrl( this.FeedId ),
                            ReloadFeedVulnerabilitySourcesDataUrl = Ajax.GetUrl( new Func<int, object>( GetFeedVulnerabilitySources ) ),

                            AddFeedPackageContainerScannerUrl = AddFeedPackageContainerScannerPage.BuildUrl( feedId: this.FeedId ),
                            ReloadPackageContainerScannersDataUrl = Ajax.GetUrl( new Func<int, object>( GetPackageContainerScanners ) ),

                            AddRuleUrl = CreateOrEditRetentionRulePage.BuildUrl( this.FeedId ),
                            LoadRulesDataUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Func<int, object>( GetRetentionRules ) ),

                            AddVariableUrl = CreateOrEditVariablePage.BuildUrl( this.FeedId ),
                            LoadVariablesUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Func<int, object>( GetVariables ) ),
                            DeleteVariableUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Action<int>( DeleteVariable ) ),
                            
                            LoadConnectorsUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Func<int, object>( GetFeedConnectors ) ),
                            LoadLicenseFiltersUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Func<int, object>( GetLicenseFilters ) ),

                            ManageLicenseRulesUrl = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.ManageLicenseFilters, feed.FeedId ) ? LicenseRulesOverviewPage.BuildUrl( this.FeedId ) : "",
                            AddPackageFilterUrl = "",
                            AddPackageFilterLinkUrl = CreatePackageFilterPage.BuildUrl( this.FeedId ),
                            AddPackageAccessRuleUrl = SelectPackageAccessRulePage.BuildUrl( this.FeedId ),
                            LoadPackageFiltersUrl = Ajax.GetUrl( new Func<int, object>( GetPackageFilters ) ),
                            LoadPackageAccessRulesUrl = Ajax.GetUrl( new Func<int, object>( GetPackageAccessRules ) ),
                            AddConnectorUrl = AddFeedConnectorPage.BuildUrl( this.FeedId ),
                            EnablePackageFilters = enablePackageFilters,
                            EnableAccessRules = enableAccessRules,
                            EnableVirtualFeedEditing = enableVirtualFeedEditing,
                            EnablePackageContainerScanners = enablePackageContainerScanners,
                            PrereleaseFeatures_Enabled = ProGetConfig.Web.PrereleaseFeaturesEnabled,

                            DeleteFeedUrl = DeleteFeedPage.BuildUrl( this.FeedId ),
                            ToggleActiveIndicatorUrl = DynamicHttpHandling.GetJavascriptDataUrl( new Action<int, bool>( ToggleActiveIndicator ) ),

                            TopLargestPackagesData = topLargestPackagesData,
                            TopVulnerabilityAssessmentData = topVulnerabilityAssessmentData,
                            FeedSize = ( feedData?.Feed_Size - feedData?.Cache_Size ).GetValueOrDefault(),
                            FeedHostedSize = feedData?.Cache_Size ?? 0,
                            FeedCachedSize = WUtil.FormatSize( ( feedData?.Feed_Size - feedData?.Cache_Size ).GetValueOrDefault() ),
                            NetCacheSize = WUtil.FormatSize( feedData?.Cache_Size ?? 0 ),
                            HasSetupHooks = ExtensionsManager.GetExtensions().Any(),
                            IsSynchronizableFeed = ( feed is ISyncFeed ),
                            ReplicateFeedBaseUrl = ReplicationOverviewPage.BuildUrl(),

                            VerifySslUrl = VerifyFeedPage.BuildUrl( this.FeedId ),

                            ConfigureLegacyRepositoryUrl = ConfigureDebianRepositoryPage.BuildUrl( this.FeedId ),
                            
                            // Unified feed data:
                            FeedDataModel = unifiedData
                        }                        
                    }
                );
            }
        }

        /// <summary>
        /// Switches the feed's active flag. Only the fourth argument carries a value, Yes or No
        /// taken from the bool, and every other argument is passed as null.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static void ToggleActiveIndicator( int feedId, bool active )
        {
            // The check runs first and is scoped to the given feed, because this method is
            // reachable through its own data URL without the page being loaded.
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );
            DB.Feeds_SetFeedProperty(
                feedId,
                null,
                null,
                active ? YNIndicator.Yes : YNIndicator.No,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null
            );
        }

        /// <summary>
        /// Lists the feed's package filters, each with a delete link keyed by feed and sequence
        /// number. The Select is returned unevaluated, so the projection runs only when the result
        /// is enumerated.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetPackageFilters( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );
            return DB.FeedPackageFilters_GetPackageFilters( feedId )
                .Select( 
                    f => new
                    {
                        PackageFilter_Name = f.PackageFilter_Name,
                        Sequence_Number = f.Sequence_Number,
                        DeleteUrl = DeletePackageFilterPage.BuildUrl( f.Feed_Id, f.Sequence_Number )
                    }
                );
        }

        /// <summary>
        /// Reads access rules from the feed's extended configuration rather than through a
        /// dedicated query. Each rule gets a delete link keyed by feed and sequence number.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetPackageAccessRules( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );
            return DB.Feeds_GetExtendedConfiguration(feedId).FeedPackageAccessRules
                .Select(
                    f => new
                    {
                        PackageAccessRule_Name = f.PackageAccessRule_Name,
                        Sequence_Number = f.Sequence_Number,
                        DeleteUrl = DeletePackageAccessRulePage.BuildUrl( f.Feed_Id, f.Sequence_Number )
                    }
                );
        }

        /// <summary>
        /// Returns each license rule as rendered HTML showing the license's external ID: a success
        /// block when the rule allows the license and an error block otherwise.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetLicenseFilters( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );
            return DB.LicenseRules_GetLicenseRules( feedId, null )
                .Select( r => r.Allow_Indicator ? InfoBlock.Success( r.License_External_Id ).ToString() : InfoBlock.Error( r.License_External_Id ).ToString() );
        }

        /// <summary>
        /// Rules are sorted by sequence number, so the list follows that order whatever order the
        /// query returns. Each rule gets a description object from GetRuleDescription plus edit and
        /// delete links.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetRetentionRules( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );

            var rules = DB.FeedRetentionRules_GetRules(feedId)
                .OrderBy( r => r.Sequence_Number )
                .Select( r => new
                {
                    SequenceNumber = r.Sequence_Number,
                    TextDescription = GetRuleDescription( r ),
                    EditUrl = CreateOrEditRetentionRulePage.BuildUrl( r.Feed_Id, r.Sequence_Number ),
                    DeleteUrl = DeleteRetentionRulePage.BuildUrl( r.Feed_Id, r.Sequence_Number )
                } );

            return rules;
        }

        /// <summary>
        /// Authorization goes through VariableSecurity here, rather than the legacy manage-feed
        /// task that the other Ajax methods check.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetVariables(int feedId)
        {
            VariableSecurity.ValidateManagePermissions(feedId);

            // Each stored variable is paired with a ProGetVariable wrapper. The name comes from
            // the wrapper, while the ID, unprocessed value and sensitivity flag come from the
            // stored record.
            return DB.Variables_GetVariablesForScope( feedId )
                .Select( v => new { var = v, v = new ProGetVariable( v ) } )
                .Select(
                    a => new
                    {
                        VariableId = a.var.Id,
                        VariableName = a.v.Variable_Name,
                        VariableValue = a.var.UnprocessedValue,
                        VariableSensitive = a.var.Sensitive,
                        EditUrl = CreateOrEditVariablePage.BuildUrl( a.var.Id
                    ) } );
        }

        /// <summary>
        /// Takes a variable ID rather than a feed ID, so the feed used for the permission check is
        /// read from the variable record itself.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static void DeleteVariable(int variableId)
        {
            var variable = DB.Variables_GetVariable(variableId);
            // An unknown or already deleted ID returns silently, without a permission check or an
            // error.
            if (variable == null)
                return;

            VariableSecurity.ValidateManagePermissions(variable.Feed_Id);

            DB.Variables_DeleteVariable(variableId);
        }

        /// <summary>
        /// Yields one HTML fragment for each configured criterion, in a fixed order. Free-text CSV
        /// values are HTML-encoded, while numeric counts are inserted as they are. An empty
        /// sequence means the rule has no criteria, and GetRuleDescription then substitutes a
        /// default phrase.
        /// </summary>
        private static IEnumerable<string> GetRetentionRuleItemDescriptions( FeedRetentionRules_Extended rule )
        {
            if ( rule.DeleteCached_Indicator )
                yield return "<b>cached connector</b> packages";
            if ( rule.DeletePrereleaseVersions_Indicator )
                yield return "<b>prerelease</b> packages";
            if ( !string.IsNullOrWhiteSpace( rule.DeletePackageIds_Csv ) )
                yield return "matching <b>" + HttpUtility.HtmlEncode( rule.DeletePackageIds_Csv ) + "</b>";
            if ( !string.IsNullOrWhiteSpace( rule.KeepPackageIds_Csv ) )
                yield return "<i>not</i> matching <b>" + HttpUtility.HtmlEncode( rule.KeepPackageIds_Csv ) + "</b>";
            // For example, KeepUsedWithin_Days of 30 yields "not requested for <b>30 days</b>".
            if ( rule.KeepUsedWithin_Days != null )
                yield return "not requested for <b>" + rule.KeepUsedWithin_Days.ToString() + " days</b>";
            if ( rule.KeepVersions_Count != null )
                yield return "all except the most recent <b>" + rule.KeepVersions_Count.ToString() + " versions</b>";
            if ( rule.TriggerDownload_Count != null )
                yield return $"with fewer than <b>{rule.TriggerDownload_Count} downloads</b>";
            if ( !string.IsNullOrWhiteSpace( rule.DeleteVersions_Csv ) )
                yield return "matching <b>" + HttpUtility.HtmlEncode( rule.DeleteVersions_Csv ) + "</b>";
            if ( !string.IsNullOrWhiteSpace( rule.KeepVersions_Csv ) )
                yield return "<i>not</i> matching <b>" + HttpUtility.HtmlEncode( rule.KeepVersions_Csv ) + "</b>";
        }

        /// <summary>
        /// Combines the criteria with a threshold phrase. SizeTrigger_KBytes is multiplied by 1024L
        /// so the product is computed as a long; 2048 KB becomes 2,097,152 bytes before formatting.
        /// SizeExclusive_Indicator decides whether the threshold measures only the matching
        /// packages or the whole feed.
        /// </summary>
        private static object GetRuleDescription( FeedRetentionRules_Extended rule )
        {
            bool hasThreshold = ( rule.SizeTrigger_KBytes != null );
            string matchThreshold;
            if ( hasThreshold )
            {
                if ( rule.SizeExclusive_Indicator )
                    matchThreshold = "until matching packages occupy <b>" + WUtil.FormatSize( rule.SizeTrigger_KBytes.Value * 1024L ) + "</b>";
                else
                    matchThreshold = "until feed occupies <b>" + WUtil.FormatSize( rule.SizeTrigger_KBytes.Value * 1024L ) + "</b>";
            }
            else
            {
                // Without a size trigger, the phrase says matching packages are simply removed
                // from the feed.
                matchThreshold = "from the feed";
            }

            var matchingPackages = GetRetentionRuleItemDescriptions( rule );

            // When no criterion applies, MatchingPackages holds one default phrase: "any" package
            // when a size threshold exists, otherwise "every" package. The sequence stays a lazy
            // iterator over the rule until it is enumerated.
            return new
            {
                MatchingPackages = matchingPackages.DefaultIfEmpty( hasThreshold ? "<b>any</b> package" : "<b>every</b> package" ),
                MatchThreshold = matchThreshold
            };
        }

        /// <summary>
        /// Lists the vulnerability sources attached to the feed, with the number of vulnerabilities
        /// recorded for each source and a delete link.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetFeedVulnerabilitySources( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );

            // All vulnerabilities are loaded once and grouped by source ID, so each count is a
            // lookup. A source with none gets an empty group and a count of zero.
            var vulnerabilitiesBySource = DB.Vulnerabilities_GetVulnerabilities()
                .ToLookup( v => v.VulnerabilitySource_Id );

            return new Context( false ).Feeds_GetVulnerabilitySources( feedId )
                .Select( s => new
                {
                    VulnerabilitySource_Id = s.VulnerabilitySource_Id,
                    VulnerabilitySource_Name = s.VulnerabilitySource_Name,
                    VulnerabilityCount = vulnerabilitiesBySource[s.VulnerabilitySource_Id].Count(),
                    DeleteUrl = DeleteFeedVulnerabilitySourcePage.BuildUrl( feedId, s.VulnerabilitySource_Id )
                } );
        }

        /// <summary>
        /// Lists the feed's container scanners with delete links. Names come from GetScannerName,
        /// which falls back to an ID label when the configuration cannot be read.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetPackageContainerScanners( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );

            return new Context( false ).PackageContainerScanners_GetScanners( feedId )
                .Select( s => new
                {
                    PackageContainerScanner_Id = s.PackageContainerScanner_Id,
                    Name = GetScannerName( s ),
                    DeleteUrl = DeleteFeedPackageContainerScannerPage.BuildUrl( feedId, s.PackageContainerScanner_Id )
                } );
        }

        /// <summary>
        /// Throws for an unknown feed before listing connectors, in the same way the page itself
        /// does.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetFeedConnectors( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );

            // The context is disposed when this block ends, so the ToList below forces the query
            // and projection to run while it is still open.
            using ( var context = new Context() )
            {
                var feed = context.Feeds_GetFeed( feedId );
                if ( feed == null )
                    throw new ArgumentException( "Invalid feed ID." );

                // Each connector's XML configuration is parsed once and reused for both filter
                // lists. Missing allow or deny filters become empty arrays. The edit link requires
                // the global connector-edit task and is null otherwise, while the delete link is
                // always provided.
                return context.Feeds_GetFeedConnectors( feedId )
                    .Select( c => new
                    {
                        c = c,
                        cfg = ConnectorConfig.FromXml( c.ConnectorConfiguration_Xml )
                    } )
                    .Select(
                        a => new
                        {
                            Connector_Id = a.c.Connector_Id.ToString(),
                            Connector_Url = a.c.Connector_Url,
                            Connector_Name = a.c.Connector_Name,
                            AllowFilters = a.cfg.AllowFilter ?? new string[0],
                            DenyFilters = a.cfg.DenyFilter ?? new string[0],
                            EditUrl = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.EditConnector ) ? CreateOrEditConnectorPage.BuildUrl( connectorId: a.c.Connector_Id ) : null,
                            DeleteUrl = DeleteFeedConnectorPage.BuildUrl( feedId, a.c.Connector_Id )
                        }
                    )
                    .ToList();
            }
        }
        
        /// <summary>
        /// Returns a dictionary keyed by property name. Most entries hold the value, the URL of the
        /// modal page that edits it, and isModal.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static object GetFeedProperties( int feedId )
        {
            WebUserContext.ValidatePrivileges( ProGetSecuredTask.ManageFeedLegacy, feedId );

            var feed = DB.Feeds_GetFeed( feedId );
            if ( feed == null )
                throw new ArgumentException( "Invalid feed ID." );

            var feedObj = Feed.GetFeed(feed);

            // The configured base URL is used when set. Otherwise the scheme, host and port of the
            // current request are used, and an empty string when neither is available.
            var from = AH.CoalesceString( ProGetConfig.Web.BaseUrl, HttpContextThatWorksOnLinux.Current?.Request?.Url?.GetLeftPart( UriPartial.Authority ) ) ?? string.Empty;
            // Trailing slashes are trimmed before appending, so the path has a single separator.
            // The feed name is percent-escaped, so a feed named "my feed" gives a URL ending in
            // "/api/feed-replication/my%20feed".
            from = from.TrimEnd( '/' ) + "/api/feed-replication/" + Uri.EscapeDataString( feed.Feed_Name );

            var replicationUrl = from;

            // Calls the builder with this feed's ID; a null builder gives a null url, so entries
            // with no editing page keep the same shape.
            object Modal( object value, Func<int, string> buildUrl ) => new
            {
                value,
                url = buildUrl?.Invoke( feedId ),
                isModal = true
            };

            // Chocolatey and PowerShell feeds count as NuGet here. Only these types get a feed
            // type editing link and the symbol server entries below.
            bool isNuGetFeedType = feed.FeedType_Name == FeedTypes.NuGet || feed.FeedType_Name == FeedTypes.Chocolatey || feed.FeedType_Name == FeedTypes.PowerShell;
            bool isDockerFeedType = feed.FeedType_Name == FeedTypes.Docker;

            // diskPath, getPropertiesUrl and the prerelease flag are plain values; the other
            // entries are wrapped by Modal. getPropertiesUrl carries the feed ID as a query
            // argument so the client can fetch this dictionary again. FeedSync reads replication
            // settings with null propagation, so a feed without a replication configuration gets
            // null strings and false flags.
            var properties = new Dictionary<string, object>
            {
                { "Feed_Name", Modal( feed.Feed_Name, RenameFeedPage.BuildUrl ) },
                { "Feed_Description", Modal( feed.Feed_Description, SetFeedDescriptionPage.BuildUrl ) },
                { "Cache_Connectors_Indicator", Modal( feed.Cache_Connectors_Indicator, ConfigureCachingPage.BuildUrl ) },
                { "DropPath_Text", Modal( feed.DropPath_Text, SetDropPathPage.BuildUrl ) },
                { "FeedType_Name", Modal( feed.FeedType_Name == ProGetFeedType.Universal.ToString() ? "Universal" : feed.FeedType_Name, isNuGetFeedType ? new Func<int, string>( SetFeedTypePage.BuildUrl ) : null ) },
                { "diskPath", GetFeedDiskPath( feed ) },
                { "getPropertiesUrl", DynamicHttpHandling.GetJavascriptDataUrl( new Func<int, object>( GetFeedProperties ) ) + "?feedId=" + feedId.ToString() },
                { "clearCacheUrl", Modal( feed.Feed_Id, ClearFeedCachePage.BuildUrl ) },
                { "FeedSync", Modal( new
                    {
                        sourceUrl = feedObj.ReplicationConfiguration?.SourceUrl,
                        clientMode = feedObj.ReplicationConfiguration?.ClientMode.ToString(),
                        serverMode = feedObj.ReplicationConfiguration?.ServerMode.ToString(),
                        activeClient = feedObj.ReplicationConfiguration?.ActiveClient == true,
                        activeServer = feedObj.ReplicationConfiguration?.ActiveServer == true,
                        url = replicationUrl
                    },
                    ConfigureFeedReplicationPage.BuildUrl
                ) },
                { "PackageStoreDescription", Modal( GetPackageStoreDescription( feed.PackageStoreConfiguration_Xml ), f => SetPackageStorePage.BuildUrl( f ) ) },
                { "BlockingPolicy", Modal( new
                    {
                        allowUnknownLicenses = feed.AllowUnknownLicenses_Indicator,
                        defaultUnknownLicensesPolicy = ProGetConfig.Feeds.AllowUnknownLicenseDownloads,
                        allowUnassessedVulnerabilities = feed.AllowUnassessedVulnerabilities_Indicator,
                        defaultUnassessedVulnerabilitiesPolicy = ProGetConfig.Feeds.AllowUnassessedVulnerabilityDownloads,
                    },
                    ConfigureBlockingPolicyPage.BuildUrl
                ) },
                { "PreReleaseFeaturesEnabled_Indicator", ProGetConfig.Web.PrereleaseFeaturesEnabled }
            };

            // Every feed type except Bower gets a path override entry.
            if (feed.FeedType_Name != FeedTypes.Bower)
            {
                properties.Add( "FeedPathOverride_Text", Modal( feed.FeedPathOverride_Text, SetFeedPathOverridePage.BuildUrl ) );
            }

            if ( isNuGetFeedType )
            {
                // Symbol server settings are read from the NuGet-specific configuration on the
                // feed row, and a reindex link is added alongside them.
                var config = NuGetFeedConfig.FromTable( feed );
                properties.Add( "SymbolServer", Modal( new {
                        enabled = config.SymbolServerEnabled,
                        useSource = config.StripSymbolFiles,
                        stripSource = config.StripSourceCode
                    },
                    ConfigureSymbolServerPage.BuildUrl
                ) );
				properties.Add( "reIndexSymbolsUrl", Modal( feed.Feed_Id, ReIndexSymbolsPage.BuildUrl ) );
            }
			if ( isDockerFeedType )
            {
                // Docker feeds expose whether blob storage uses the common library, the library
                // configured globally, and the strict versioning setting.
                var config = DockerFeedConfig.FromTable( feed );
                properties.Add( "DockerBlobStorage", Modal( new
                    {
                        UseCommon = config.UseCommonBlobStorage,
                        Common = ProGetConfig.Storage.DockerBlobStorageLibrary
                    }, 
                    ConfigureBlobStoragePage.BuildUrl
                ) );
                properties.Add( "DockerSemverTags", Modal( config.EnableStrictVersioning, ConfigureVersioningPage.BuildUrl ) );
            }

            // Added last as a non-modal entry with a null URL; the page receives
            // ToggleActiveIndicatorUrl separately for changing it.
            properties.Add( "Active_Indicator", new { value = feed.Active_Indicator, url = (string)null, isModal = false } );

            return properties;
        }

        /// <summary>
        /// Turns stored package store XML into display text. Empty or whitespace input gives null.
        /// A file system gives its display name or type name, and a package store gives its own
        /// description as HTML. Any other object, or any exception while deserializing or
        /// describing, gives "unknown".
        /// </summary>
        private static string GetPackageStoreDescription( string config )
        {

            try
            {
                if ( string.IsNullOrWhiteSpace( config ) )
                    return null;

                object o = Persistence.DeserializeFromPersistedObjectXml( config );

                // A file system class without a DisplayName attribute falls back to its class
                // name.
                if ( o is global::Privobex.Extensibility.FileSystems.FileSystem f )
                    return f.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? f.GetType().Name;

                if ( o is PackageStore ps )
                    return ps.GetDescription().ToHtml();

                return "unknown";
            }
            catch 
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Builds a feed object from the row only to read its storage path, and disposes it as soon
        /// as the path is read.
        /// </summary>
        private static string GetFeedDiskPath( global::Privobex.ProGet.Data.Tables.Feeds feed )
        {
            using ( var f = global::Privobex.ProGet.Feeds.Feed.GetFeed( feed ) )
            {
                return f.StoragePath;
            }
        }

        /// <summary>
        /// Deserializes the scanner configuration and uses its description. Any exception from
        /// deserializing, casting or describing ends in the catch, giving a label with the scanner
        /// ID such as "(scanner #7)".
        /// </summary>
        private static string GetScannerName( PackageContainerScanners s )
        {
            try
            {
                var scanner = (global::Privobex.Extensibility.PackageContainerScanners.PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml( s.Configuration_Xml );
                return scanner.GetDescription().ToString();
            }
            catch
            {
                return $"(scanner #{s.PackageContainerScanner_Id})";
            }
        }
    }
}
