/*
 * Implements feed, connector and license endpoints of the management API: each public method reads
 * rows through the shared Context, checks the caller's ManageFeeds or ManageConnectors privilege,
 * and writes the result as JSON through ApiServices. UpdateFeedAsync saves the feed's scalar
 * properties first and then, for each collection present in the incoming model, runs a matching
 * Update helper. Each helper compares the stored rows with the requested list, deletes entries
 * that are no longer listed and adds or updates the rest. Requests for a missing feed, connector
 * or license end with an HttpException carrying status 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Services;
using Privobex.ProGet.WebApplication.Security;
using Newtonsoft.Json;
using Privobex.Security;
using Privobex.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Services
{
    /// <summary>
    /// Holds no per-request state beyond the helper below, so the caller supplies the Context and
    /// JsonWriter on every call.
    /// </summary>
    public class FeedManagementApiService
    {
        /// <summary>
        /// Helper instance used to serialize every response these methods write.
        /// </summary>
        private ApiServices _apiServices = new ApiServices();

        /// <summary>
        /// Feeds the caller lacks ManageFeeds rights for are filtered out one by one rather than
        /// rejected as a whole. License rules and licenses are loaded once and handed to every
        /// FeedModel, so the list costs two extra queries in total, not two per feed.
        /// </summary>
        public async Task ListFeedsAsync(Context db, JsonWriter jsonWriter)
        {
            var feeds = await db.Feeds_GetFeedsAsync(false);

            // Deferred query, so the per-feed privilege check runs only when the output writer
            // enumerates the projection below.
            var res = feeds.Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, f.Feed_Id));

            var licenseRules = await db.LicenseRules_GetLicenseRulesAsync();

            var licensesResult = await db.Licenses_GetLicensesAsync();

            var licenses = licensesResult.Licenses;

            _apiServices.WriteJsonOutput(jsonWriter, res.Select(x => new FeedModel(x, db, licenseRules, licenses)));
        }
        public async Task GetFeedAsync(Context db, JsonWriter jsonWriter, string feedName)
        {
            // The feed lookup comes before the privilege check because that check needs the feed's
            // id; an unknown name gives 404 instead of a privilege failure.
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName) ?? throw new HttpException(404, "Feed \"" + feedName + "\" not found.");

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feed.Feed_Id);

            _apiServices.WriteJsonOutput(jsonWriter, new FeedModel(feed, db));
        }
        public async Task CreateFeedAsync(Context db, JsonWriter jsonWriter, FeedModel model)
        {
            // The check passes no feed id, because the feed does not exist yet.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds);

            var newFeedId = await db.Feeds_CreateFeedAsync(model.Name, model.FeedType, "");
            // The feed is read back by its new id so the response shows the row as stored.
            var newFeed = await db.Feeds_GetFeedAsync(newFeedId);

            _apiServices.WriteJsonOutput(jsonWriter, new FeedModel(newFeed, db));
        }

        /// <summary>
        /// Reconciles by connector name: for current {A, B} and requested {B, C}, C is added, A is
        /// removed and B is left alone. Additions run before removals.
        /// </summary>
        public async Task UpdateFeedConnectorsAsync(Context db, string[] newConnectors, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentConnectors = await db.Feeds_GetFeedConnectorsAsync(feedId);

            var allConnectors = await db.Connectors_GetConnectorsAsync();

            foreach (var connector in newConnectors.Where(x => currentConnectors.Any(c => c.Connector_Name == x) == false))
            {
                var result = allConnectors.FirstOrDefault(x => x.Connector_Name == connector);

                await db.Feeds_AddFeedConnectorAsync(feedId, result.Connector_Id);
            }

            foreach (var connector in currentConnectors.Where(x => newConnectors.Any(c => c == x.Connector_Name) == false))
            {
                var result = allConnectors.FirstOrDefault(x => x.Connector_Name == connector.Connector_Name);

                await db.Feeds_DeleteFeedConnectorAsync(feedId, result.Connector_Id);
            }
        }
        /// <summary>
        /// Works like the connector update, keyed on vulnerability source name.
        /// </summary>
        public async Task UpdateFeedVulnerabilitiesAsync(Context db, string[] newVulnerabilities, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentVulnerabilities = await db.Feeds_GetVulnerabilitySourcesAsync(feedId);
            var allVulnerabilities = await db.VulnerabilitySources_GetVulnerabilitySourcesAsync();

            foreach (var vulnerability in newVulnerabilities.Where(x => currentVulnerabilities.Any(c => c.VulnerabilitySource_Name == x) == false))
            {
                var result = allVulnerabilities.FirstOrDefault(x => x.VulnerabilitySource_Name == vulnerability);

                if(result != null)
                    await db.Feeds_AddVulnerabilitySourceAsync(feedId, result.VulnerabilitySource_Id);
                else
                    throw new Exception(vulnerability);

            }

            foreach (var vulnerability in currentVulnerabilities.Where(x => newVulnerabilities.Any(c => c == x.VulnerabilitySource_Name) == false))
            {
                var result = allVulnerabilities.FirstOrDefault(x => x.VulnerabilitySource_Name == vulnerability.VulnerabilitySource_Name);

                await db.Feeds_DeleteVulnerabilitySourceAsync(feedId, result.VulnerabilitySource_Id);
            }
        }
        /// <summary>
        /// Incoming rules are matched to stored ones by the pair Feed_Id and Sequence_Number.
        /// Stored rules with no match are deleted; the remaining requests are written through
        /// CreateOrUpdateRule.
        /// </summary>
        public async Task UpdateFeedRetentionRulesAsync(Context db, IList<FeedRetentionsJsonModel> newFeedRetentionRules, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentFeedRetentionRules = await db.FeedRetentionRules_GetRulesAsync(feedId);

            foreach (var retentionRule in currentFeedRetentionRules.Where(x => newFeedRetentionRules.Any(c => c.Feed_Id == x.Feed_Id && c.Sequence_Number == x.Sequence_Number) == false))
            {
                var result = currentFeedRetentionRules.FirstOrDefault(x => x.Feed_Id == retentionRule.Feed_Id && x.Sequence_Number == retentionRule.Sequence_Number);

                await db.FeedRetentionRules_DeleteRuleAsync(result.Feed_Id, result.Sequence_Number);
            }

            // Only rules without a Sequence_Number, or whose pair matches a stored rule, are
            // written. An incoming rule whose sequence number matches no stored rule is skipped
            // silently. Writes always use the feedId argument, not the model's Feed_Id.
            foreach (var x in newFeedRetentionRules.Where(x => x.Sequence_Number == null || currentFeedRetentionRules.Any(z => z.Sequence_Number == x.Sequence_Number && z.Feed_Id == x.Feed_Id) ))
            {
                // This call is synchronous, so each write finishes before the loop moves on.
                db.FeedRetentionRules_CreateOrUpdateRule(feedId,
                    (YNIndicator)x.DeletePrereleaseVersions_Indicator,
                    (YNIndicator)x.DeleteCached_Indicator,
                    x.KeepVersions_Count,
                    x.KeepUsedWithin_Days,
                    x.DeletePackageIds_Csv,
                    x.KeepPackageIds_Csv,
                    "",
                    "",
                    x.SizeTrigger_KBytes,
                    (YNIndicator)x.SizeExclusive_Indicator,
                    x.TriggerDownload_Count,
                    x.Sequence_Number);
            }
        }
        /// <summary>
        /// Deletes stored filters whose Feed_Id and Sequence_Number pair is absent from the
        /// request, then passes every requested filter to create-or-update along with its sequence
        /// number.
        /// </summary>
        public async Task UpdatePackageFiltersAsync(Context db, IList<FeedPackageFiltersModel> newFeedRetentionRules, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentPackageFilters = await db.FeedPackageFilters_GetPackageFiltersAsync(feedId);

            foreach(var packageFilter in currentPackageFilters.Where(x => newFeedRetentionRules.Any(c => c.Feed_Id == x.Feed_Id && c.Sequence_Number == x.Sequence_Number) == false))
            {
                var result = currentPackageFilters.FirstOrDefault(x => x.Feed_Id == packageFilter.Feed_Id && x.Sequence_Number == packageFilter.Sequence_Number);

                await db.FeedPackageFilters_DeletePackageFilterAsync(result.Feed_Id, result.Sequence_Number);
            }

            foreach (var packageFilter in newFeedRetentionRules)
            {
                await db.FeedPackageFilters_CreateOrUpdatePackageFilterAsync(feedId, packageFilter.PackageFilter_Name, packageFilter.PackageFilter_Configuration, packageFilter.Sequence_Number);
            }
        }
        /// <summary>
        /// Follows the same delete-then-upsert pattern as the package filters, reading the stored
        /// rules from the feed's extended configuration.
        /// </summary>
        public async Task UpdatePackageAccessRulesAsync(Context db, IList<FeedPackageAccessRulesModel> newPackageAccessRules, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentPackageAccessRules = (await db.Feeds_GetExtendedConfigurationAsync(feedId)).FeedPackageAccessRules;

            foreach (var packageAccessRule in currentPackageAccessRules.Where(x => newPackageAccessRules.Any(c => c.Feed_Id == x.Feed_Id && c.Sequence_Number == x.Sequence_Number) == false))
            {
                var result = currentPackageAccessRules.FirstOrDefault(x => x.Feed_Id == packageAccessRule.Feed_Id && x.Sequence_Number == packageAccessRule.Sequence_Number);

                await db.FeedPackageAccessRules_DeleteRuleAsync(result.Feed_Id, result.Sequence_Number);
            }

            foreach (var packageAccessRule in newPackageAccessRules)
            {
                await db.FeedPackageAccessRules_CreateOrUpdateRuleAsync(feedId, packageAccessRule.PackageAccessRule_Name, packageAccessRule.PackageAccessRule_Configuration, packageAccessRule.Sequence_Number);
            }
        }
        /// <summary>
        /// Each list is optional: a null list leaves rules of that kind unchanged. For example,
        /// with stored allowed {MIT} and blocked {GPL}, a request of allowed {MIT, Apache} and
        /// blocked null adds Apache with "Y". The removal loop then checks the GPL rule, finds no
        /// allowed GPL rule for this feed, and deletes nothing.
        /// </summary>
        public async Task UpdateFeedLicensesAsync(Context db, string[] newAllowedLicenses, string[] newBlockedLicenses, int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);

            var currentLicenseRules = await db.LicenseRules_GetLicenseRulesAsync(feedId);

            // Both filters are deferred and re-run over currentLicenseRules each time Any is
            // called below.
            var currentAllowed = currentLicenseRules.Where(x => x.Allow_Indicator == true);
            var currentBlocked = currentLicenseRules.Where(x => x.Allow_Indicator == false);

            // Loaded without a feed id, and used only to turn an external license id into a
            // License_Id.
            var allLicenses = await db.LicenseRules_GetLicenseRulesAsync();

            if (newAllowedLicenses != null)
            {
                foreach (var license in newAllowedLicenses.Where(x => currentAllowed.Any(c => c.License_External_Id == x) == false))
                {
                    var result = allLicenses.FirstOrDefault(x => x.License_External_Id == license);

                    await db.LicenseRules_CreateOrUpdateLicenseRuleAsync(feedId, result.License_Id, "Y");
                }
            }

            if (newBlockedLicenses != null)
            {
                foreach (var license in newBlockedLicenses.Where(x => currentBlocked.Any(c => c.License_External_Id == x) == false))
                {
                    var result = allLicenses.FirstOrDefault(x => x.License_External_Id == license);

                    await db.LicenseRules_CreateOrUpdateLicenseRuleAsync(feedId, result.License_Id, "N");
                }
            }

            // The removal loops run after the additions but test only the rules loaded at the
            // start, so rules added above are never deleted here.
            if (newAllowedLicenses != null)
            {
                foreach (var licenseRule in currentLicenseRules.Where(x => newAllowedLicenses.Any(c => c == x.License_External_Id) == false))
                {
                    // The extra Allow_Indicator and Feed_Id conditions make sure this pass deletes
                    // only allowed rules belonging to this feed; blocked rules are handled in the
                    // next pass.
                    var result = currentLicenseRules.FirstOrDefault(x => x.License_External_Id == licenseRule.License_External_Id && x.Allow_Indicator == true && x.Feed_Id == feedId);

                    if (result != null)
                        await db.LicenseRules_DeleteLicenseRuleAsync(result.LicenseRule_Id);
                }
            }

            if (newBlockedLicenses != null)
            {
                foreach (var licenseRule in currentLicenseRules.Where(x => newBlockedLicenses.Any(c => c == x.License_External_Id) == false))
                {
                    var result = currentLicenseRules.FirstOrDefault(x => x.License_External_Id == licenseRule.License_External_Id && x.Allow_Indicator == false && x.Feed_Id == feedId);

                    if (result != null)
                        await db.LicenseRules_DeleteLicenseRuleAsync(result.LicenseRule_Id);
                }
            }
        }

        /// <summary>
        /// Scalar properties are always overwritten from the model. Each collection is updated only
        /// when the model carries it (non-null), so a missing collection keeps its stored state.
        /// </summary>
        public async Task UpdateFeedAsync(Context db, JsonWriter jsonWriter, FeedModel model, string feedName)
        {
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName) ?? throw new HttpException(404, "Feed \"" + feedName + "\" not found.");

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feed.Feed_Id);

            await db.Feeds_SetFeedPropertyAsync(
                feed.Feed_Id,
                model.Name,
                model.Description,
                model.Active,
                model.CacheConnectors,
                model.FeedType,
                model.DropPath,
                model.FeedPathOverride,
                model.PackageStoreConfigurationXML,
                model.AllowUnknownLicenses ? "Y" : "N",
                feed.FeedConfiguration_Xml
            );

            // Read after the property save but before the collection updates below; the response
            // is built from this snapshot.
            var updatedFeed = await db.Feeds_GetFeedAsync(feed.Feed_Id);

            if (model.Connectors != null)
            {
                await UpdateFeedConnectorsAsync(db, model.Connectors, feed.Feed_Id);
            }

            // Called when either list is present; the helper handles a null list on its own.
            if (model.AllowedLicenses != null || model.BlockedLicenses != null)
            {
                await UpdateFeedLicensesAsync(db, model.AllowedLicenses, model.BlockedLicenses, feed.Feed_Id);
            }

            if (model.VulnerabilitySources != null)
            {
                await UpdateFeedVulnerabilitiesAsync(db, model.VulnerabilitySources, feed.Feed_Id);
            }

            if (model.RetentionRules != null)
            {
                await UpdateFeedRetentionRulesAsync(db, model.RetentionRules, feed.Feed_Id);
            }

            // Updates only variables whose names already exist; unknown keys are ignored. The
            // type, sensitivity and evaluation flags come from the existing variable. The value is
            // encoded as ASCII, which turns any non-ASCII character into '?'.
            if (model.VariableDictionary != null)
            {
                var variables = await db.Variables_GetVariablesAsync();

                foreach(var variable in model.VariableDictionary)
                {
                    var result = variables.FirstOrDefault(x => x.Variable_Name == variable.Key);
                    if (result != null)
                    {
                        await db.Variables_CreateOrUpdateVariableAsync(result.Variable_Name, result.ValueType_Code, Encoding.ASCII.GetBytes(variable.Value), feed.Feed_Id, result.Sensitive_Indicator, result.EvaluateVariables_Indicator, result.Variable_Id);
                    }
                }
            }

            if (model.PackageFilters != null)
            {
                await UpdatePackageFiltersAsync(db, model.PackageFilters, feed.Feed_Id);
            }

            if (model.PackageAccessRules != null)
            {
                await UpdatePackageAccessRulesAsync(db, model.PackageAccessRules, feed.Feed_Id);
            }

            _apiServices.WriteJsonOutput(jsonWriter, new FeedModel(updatedFeed, db));
        }
        public async Task DeleteFeedAsync(Context db, JsonWriter jsonWriter, string feedName)
        {
            // Uses the same lookup-then-authorize order as GetFeedAsync, so a missing feed gives
            // 404 before privileges are checked.
            var feed = await db.Feeds_GetFeedAsync(feedName: feedName) ?? throw new HttpException(404, "Feed \"" + feedName + "\" not found.");

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feed.Feed_Id);

            await db.Feeds_DeleteFeedAsync(feed.Feed_Id);
        }

        public async Task GetConnectorAsync(Context db, JsonWriter jsonWriter, string connectorName)
        {
            // All connectors are loaded and matched by name here, not through a single-row query.
            var allConnectors = await db.Connectors_GetConnectorsAsync();

            // Names are compared ignoring case. An unknown name gives 404 before the
            // ManageConnectors check runs.
            var connector = allConnectors.FirstOrDefault(c => string.Equals(c.Connector_Name, connectorName, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(404, "Connector \"" + connectorName + "\" not found.");

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageConnectors);

            _apiServices.WriteJsonOutput(jsonWriter, new ConnectorModel(connector));
        }
        public async Task ListConnectorsAsync(Context db, JsonWriter jsonWriter)
        {
            // Unlike the single-connector lookup, the privilege check here comes before any data
            // is read.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageConnectors);

            var connectors = await db.Connectors_GetConnectorsAsync();

            _apiServices.WriteJsonOutput(jsonWriter, connectors.Select(x => new ConnectorModel(x)));
        }

        public async Task GetLicenseAsync(Context db, JsonWriter jsonWriter, string id)
        {
            // License rows come from the license-rule query and are matched on external id,
            // ignoring case.
            var licenses = await db.LicenseRules_GetLicenseRulesAsync();

            var license = licenses.FirstOrDefault(x => string.Equals(x.License_External_Id, id, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(404, "License \"" + id + "\" not found.");

            // Only the license URLs from this second query are used, to fill in the model.
            var licensesResult = await db.Licenses_GetLicensesAsync();

            _apiServices.WriteJsonOutput(jsonWriter, new LicenseModel(license, licensesResult.LicenseUrls));
        }
        public async Task ListLicensesAsync(Context db, JsonWriter jsonWriter)
        {
            // The URL list is fetched once and shared by every LicenseModel built below.
            var res = await db.LicenseRules_GetLicenseRulesAsync();

            var licensesResult = await db.Licenses_GetLicensesAsync();

            var urls = licensesResult.LicenseUrls;

            _apiServices.WriteJsonOutput(jsonWriter, res.Select(x => new LicenseModel(x, urls)));
        }
    }
}
