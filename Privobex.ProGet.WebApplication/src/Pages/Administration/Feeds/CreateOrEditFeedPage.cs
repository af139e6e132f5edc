/*
 * Serves an admin page that creates a new feed or edits an existing one, plus the handler that
 * saves the form. When the page renders, it collects the feed's current settings, or just the
 * requested type for a new feed, into an anonymous object. That object is handed to a client-side
 * Knockout container together with the URL of the save handler. The client posts the form to that
 * URL, and SaveFeed validates the fields and picks a stored procedure by feed type. It answers
 * with JSON holding either a redirect to the feed's edit page or an error message.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using Privobex.Data;
using Privobex.PrivobexLib;
using static Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data.Domains;
using static Privobex.ProGet.Data.StoredProcs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.Management;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    /// <summary>
    /// One page serves both modes: a FeedId in the query string means edit, and no FeedId means
    /// create.
    /// </summary>
    [CanonicalUrl("/administration/feeds/feed")]
    [PageTitle("Create New Feed")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class CreateOrEditFeedPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// When set, the feed is loaded and its values prefill the form; when absent, the form
        /// starts empty.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        /// <summary>
        /// Used only in create mode, to tell the client which feed type to start with; in edit mode
        /// the stored type wins.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string FeedType { get; set; }

        /// <summary>
        /// Call with no arguments for a blank create form, with feedId to edit that feed, or with
        /// feedType to preselect a type for a new feed.
        /// </summary>
        public static string BuildUrl(int? feedId = null, string feedType = null)
        {
            return BuildBaseUrl<CreateOrEditFeedPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(FeedType), feedType)
                );
        }

        protected override void CreateChildControls()
        {
            // True when any loaded extension derives from either package-store base class; every
            // branch passes it to the client unchanged.
            var packageStoreExists = ExtensionsManager.GetComponentsByBaseClass<NuGetPackageStoreBase>().Any()
                || ExtensionsManager.GetComponentsByBaseClass<PackageStoreBase>().Any();

            // Registers SaveFeed behind a generated URL; the client posts the form there, so the
            // page itself never handles the save.
            string processRequestDelegate = DynamicHttpHandling.GetProcessRequestDelegateUrl(SaveFeed);

            object args;

            if (FeedId.HasValue)
            {
                var feed = Feeds_GetFeed(FeedId.Value, null).Execute();
                // These three types are stored as NuGet-style feeds, so their extra settings (disk
                // path, API key, symbol flags, store XML) come from the extended NuGet feed row.
                if (feed.FeedType_Code == FeedTypes.NuGet
                    || feed.FeedType_Code == FeedTypes.Chocolatey
                    || feed.FeedType_Code == FeedTypes.ProGetDeploy)
                {
                    // First() throws if the extended query returns no row for this feed.
                    var nugetFeed = Feeds_GetNuGetFeed(FeedId, null).Execute().NuGetFeeds_Extended.First();
                    // Property names here are the ones the client binds to, and most match the
                    // form keys SaveFeed reads back; Y/N indicators become booleans, e.g.
                    // Active_Indicator == YN.Yes gives isActive = true.
                    args = new
                    {
                        feedId = nugetFeed.Feed_Id,
                        feedName = nugetFeed.Feed_Name,
                        feedDescription = nugetFeed.Feed_Description,
                        feedType = nugetFeed.FeedType_Code,
                        diskPath = nugetFeed.FeedPathOverride_Text,
                        dropPath = nugetFeed.DropPath_Text,
                        apiKey = nugetFeed.APIKey_Text,
                        packageStoreConfig = nugetFeed.PackageStoreConfiguration_Xml,
                        isActive = nugetFeed.Active_Indicator == YN.Yes,
                        isCached = nugetFeed.Cache_Connectors_Indicator == YN.Yes,
                        symbolServerEnabled = nugetFeed.SymbolServerEnabled_Indicator == YN.Yes,
                        stripSymbolsEnabled = nugetFeed.StripSymbolFiles_Indicator == YN.Yes,
                        packageStoreExists = packageStoreExists,
                        nuGetLegacy = nugetFeed.Legacy_Indicator == YN.Yes,
                        processRequestUrl = processRequestDelegate
                    };
                }
                else
                {
                    // Other feed types carry only the common fields; the drop path is exposed
                    // under the key dropOnlyFeedPath rather than dropPath.
                    args = new
                    {
                        feedId = feed.Feed_Id,
                        feedName = feed.Feed_Name,
                        feedDescription = feed.Feed_Description,
                        feedType = feed.FeedType_Code,
                        dropOnlyFeedPath = feed.DropPath_Text,
                        isActive = feed.Active_Indicator == YN.Yes,
                        isCached = feed.Cache_Connectors_Indicator == YN.Yes,
                        packageStoreExists = packageStoreExists,
                        processRequestUrl = processRequestDelegate
                    };
                }

                // Replaces the "Create New Feed" title from the attribute so edit mode shows the
                // feed's name.
                Title = "Edit " + feed.Feed_Name + " Feed";
            }
            else
            {
                // A new feed has no stored values, so the client gets only the requested type, the
                // package-store flag and the save URL.
                args = new
                {
                    feedType = this.FeedType,
                    packageStoreExists = packageStoreExists,
                    processRequestUrl = processRequestDelegate
                };
            }



            // The form field resource is added as a dependency of the client view, alongside the
            // input arguments.
            this.MainContent.Add(
                new KnockoutContainer<CreateOrEditFeedPage>
                {
                    InputArguments = args,
                    AdditionalDependencies = { PrivobexLibCR.inedojq_formfield }
                }
            );
        }

        /// <summary>
        /// Handles the form post: it parses the fields, normalizes and checks any package-store
        /// XML, then calls the stored procedure for the feed type and writes JSON back. The handler
        /// is reached through its own delegate URL, and it carries the same required task as the
        /// page.
        /// </summary>
        [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
        private static void SaveFeed(HttpContext context)
        {
            try
            {
                // Set before the try body does any work, so both the success and the error
                // response are sent as JSON.
                context.Response.ContentType = "application/json";

                var form = context.Request.Form;

                var feedName = form["feedName"];
                var feedDescription = form["feedDescription"];
                var feedTypeCode = form["feedType"];
                var diskPath = form["diskPath"];
                var dropPath = form["dropPath"];
                var apiKey = form["apiKey"];
                var packageStoreConfig = form["packageStoreConfig"];
                // bool.Parse throws when a flag is missing or not "true"/"false", so the client
                // must post all four flags even for feed types that ignore them; the exception is
                // caught below and returned as an error.
                var isActive = bool.Parse(form["isActive"]);
                var isCached = bool.Parse(form["isCached"]);
                var symbolServerEnabled = bool.Parse(form["symbolServerEnabled"]);
                var stripSymbolsEnabled = bool.Parse(form["stripSymbolsEnabled"]);

                // A null id marks a new feed, and the stored procedure called below returns the id
                // to use afterwards.
                int? feedID = Util.Int.ParseN(form["feedId"]);

                string storeConfigXml = null;

                // Empty or whitespace-only config is stored as null; otherwise it must parse as
                // XML, or the exception ends the save.
                if (!string.IsNullOrWhiteSpace(packageStoreConfig))
                {
                    // validity check
                    var doc = System.Xml.Linq.XDocument.Parse(packageStoreConfig);

                    // strip whitespace
                    var sb = new StringBuilder();
                    // XDocument.Parse drops insignificant whitespace, and the writer adds no
                    // declaration or indentation, so an indented multi-line config is stored as
                    // one compact string.
                    using (var writer = System.Xml.XmlWriter.Create(sb, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
                        doc.Save(writer);

                    storeConfigXml = sb.ToString();

                    // trial deserialziation (validity check)
                    Privobex.ProGet.Extensibility.Persistence.DeserializeFromPersistedObjectXml(storeConfigXml);
                }

                {
                    // Captured before feedID is overwritten by the procedure's result, which is
                    // non-null for both inserts and updates.
                    bool insert = feedID == null;

                    if (feedTypeCode == FeedTypes.Npm)
                    {
                        // NullIf turns an empty description or drop path into null, so blank form
                        // fields are stored as null rather than as empty strings.
                        feedID = Feeds_CreateOrUpdateNpmFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached,
                            DropPath_Text: Util.NullIf(dropPath, string.Empty)
                        ).Execute();

                        // The default upstream connector is added only when the feed is first
                        // created, so saving an edit never adds another one.
                        if (insert)
                        {
                            NpmConnectors_CreateOrUpdateConnector(
                                Feed_Id: feedID,
                                Connector_Address: "https://registry.npmjs.org",
                                Connector_Name: null
                            ).Execute();
                        }
                    }
                    else if (feedTypeCode == FeedTypes.Bower)
                    {
                        // Same shape as the npm branch, using the Bower procedure with the same
                        // fields.
                        feedID = Feeds_CreateOrUpdateBowerFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached,
                            DropPath_Text: Util.NullIf(dropPath, string.Empty)
                        ).Execute();

                        if (insert)
                        {
                            // Positional arguments: their order must follow the procedure's
                            // parameter list.
                            BowerConnectors_CreateOrUpdateConnector(
                                feedID,
                                null,
                                "https://bower.herokuapp.com",
                                null
                            ).Execute();
                        }
                    }
                    else if (feedTypeCode == FeedTypes.Maven)
                    {
                        // Maven feeds take no drop path, so a dropPath posted by the form is not
                        // stored for them.
                        feedID = Feeds_CreateOrUpdateMavenFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached
                        ).Execute();

                        if (insert)
                        {
                            // Positional arguments again; the order must match the Maven connector
                            // procedure's parameters.
                            MavenConnectors_CreateOrUpdateConnector(
                                feedID,
                                "https://repo1.maven.org/maven2",
                                null,
                                null,
                                10,
                                null,
                                null
                            ).Execute();
                        }
                    }
                    else if (feedTypeCode == FeedTypes.Chocolatey)
                    {
                        // Chocolatey and NuGet share the NuGet feed procedure, and FeedType_Code
                        // is what tells the two apart.
                        feedID = Feeds_CreateOrUpdateNuGetFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached,
                            FeedPathOverride_Text: Util.NullIf(diskPath, string.Empty),
                            APIKey_Text: Util.NullIf(apiKey, string.Empty),
                            SymbolServerEnabled_Indicator: (string)(YNIndicator)symbolServerEnabled,
                            PackageStoreConfiguration_Xml: storeConfigXml,
                            FeedType_Code: feedTypeCode,
                            StripSymbolFiles_Indicator: (string)(YNIndicator)stripSymbolsEnabled,
                            DropPath_Text: Util.NullIf(dropPath, string.Empty)
                        ).Execute();

                        if (insert)
                        {
                            // The new feed's id goes in Override_Feed_Id while Feed_Id stays null;
                            // the NuGet branch below uses the same pattern with its own default
                            // address.
                            NuGetConnectors_CreateOrUpdateConnector(
                                Feed_Id: null,
                                Connector_Address: "chocolatey.org",
                                Protocol_Uri: "https://chocolatey.org/api/v2",
                                Connector_Name: null,
                                Override_Feed_Id: feedID,
                                Credentials_Name: null,
                                Credentials_Xml: null,
                                Priority_Rank: 10
                            ).Execute();
                        }
                    }
                    else if (feedTypeCode == FeedTypes.NuGet)
                    {
                        feedID = Feeds_CreateOrUpdateNuGetFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached,
                            FeedPathOverride_Text: Util.NullIf(diskPath, string.Empty),
                            APIKey_Text: Util.NullIf(apiKey, string.Empty),
                            SymbolServerEnabled_Indicator: (string)(YNIndicator)symbolServerEnabled,
                            PackageStoreConfiguration_Xml: storeConfigXml,
                            FeedType_Code: feedTypeCode,
                            StripSymbolFiles_Indicator: (string)(YNIndicator)stripSymbolsEnabled,
                            DropPath_Text: Util.NullIf(dropPath, string.Empty)
                        ).Execute();

                        if (insert)
                        {
                            NuGetConnectors_CreateOrUpdateConnector(
                                Feed_Id: null,
                                Connector_Address: "nuget.org",
                                Protocol_Uri: "https://www.nuget.org/api/v2",
                                Connector_Name: null,
                                Override_Feed_Id: feedID,
                                Credentials_Name: null,
                                Credentials_Xml: null,
                                Priority_Rank: 10
                            ).Execute();
                        }
                    }
                    else if (feedTypeCode == FeedTypes.ProGetDeploy)
                    {
                        // Whatever the form posts, this type is saved with symbol serving and
                        // stripping off, no package-store XML and no drop path, and no default
                        // connector is created.
                        feedID = Feeds_CreateOrUpdateNuGetFeed(
                            Feed_Id: feedID,
                            Feed_Name: feedName,
                            Feed_Description: Util.NullIf(feedDescription, string.Empty),
                            Active_Indicator: (string)(YNIndicator)isActive,
                            Cache_Connectors_Indicator: (string)(YNIndicator)isCached,
                            FeedPathOverride_Text: Util.NullIf(diskPath, string.Empty),
                            APIKey_Text: Util.NullIf(apiKey, string.Empty),
                            SymbolServerEnabled_Indicator: YN.No,
                            PackageStoreConfiguration_Xml: null,
                            FeedType_Code: feedTypeCode,
                            StripSymbolFiles_Indicator: YN.No,
                            DropPath_Text: null
                        ).Execute();
                    }

                    // Runs only after an insert; an edit leaves the per-user cache untouched.
                    if (insert)
                        WebUserContext.ClearCache();

                    // The client follows this redirect to the saved feed's edit page, which works
                    // for new and existing feeds alike because feedID now holds the procedure's
                    // result.
                    JavaScript.WriteJson(
                        context.Response.Output,
                        new
                        {
                            redirect = EditFeedPage.BuildUrl(feedID.Value)
                        }
                    );

                }
            }
            catch (Exception ex)
            {
                // Any failure in the try block, whether from the form, the XML or the database,
                // reaches the client only as its message text.
                JavaScript.WriteJson(
                    context.Response.Output,
                    new
                    {
                        error = ex.Message
                    }
                );
            }
        }
    }
}
