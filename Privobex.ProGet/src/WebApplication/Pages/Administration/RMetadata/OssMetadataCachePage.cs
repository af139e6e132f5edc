/*
 * Renders an administration table of OSS metadata providers, one row per stored provider, each
 * with its filters, cached entry count and delete or edit links. A fixed set of public registry
 * URLs acts as defaults: any default with no stored provider gets a "Disabled" row whose enable
 * link creates it. The flags set while scanning stored providers decide both which disabled rows
 * appear and which connector warnings show. The two static Ajax handlers change the provider rows
 * in the database and then call RMetadataMan.ResetProviderCache. The helper methods build the
 * individual cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata
{
    [CanonicalUrl("/administration/ossmetadatacache")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    [PageTitle("OSS Metadata Updating & Caching")]
    internal sealed class OssMetadataCachePage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OssMetadataCachePage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Connectors are fetched only to check whether the Conda, Conda Forge and CRAN
            // registries have a connector, which drives the warnings further down.
            var providers = await DB.RMetadata_GetProvidersAsync();
            var existingConnectors = await DB.Connectors_GetConnectorsAsync();

            var table = new AhTable(
                new AhTableHeaderRow("Package Type", "Source URL", "Filters", "Cached Entries", "")
            );

            // Each flag records whether a stored provider already uses that default registry URL.
            // Every flag starts false and is only ever OR-ed to true.
            bool nuget = false;
            bool npm = false;
            bool pypi = false;
            bool pub = false;
            bool maven = false;
            bool gem = false;
            bool conda_main = false;
            bool conda_forge = false;
            bool cran = false;
            bool cargo = false;
            bool conan = false;
            bool composer = false;

            foreach (var provider in providers)
            {
                // All comparisons are exact, case-sensitive string matches. A stored URL that
                // differs from a default only by a trailing slash or by letter case is therefore
                // treated as a custom provider and labelled "delete".
                bool isDefault = provider.Url_Text == "https://api.nuget.org/v3/index.json" || provider.Url_Text == "https://registry.npmjs.org" || provider.Url_Text == "https://pypi.org/" || provider.Url_Text == "https://pub.dev" || provider.Url_Text == "https://repo1.maven.org/maven2" || provider.Url_Text == "https://api.rubygems.org/" || provider.Url_Text == "https://repo.anaconda.com/pkgs/main/" || provider.Url_Text == "https://conda.anaconda.org/conda-forge/" || provider.Url_Text == "https://cran.r-project.org/" || provider.Url_Text == "https://index.crates.io" || provider.Url_Text == "https://packagist.org" || provider.Url_Text == "https://center2.conan.io";
                // Setting the flag here keeps the disabled placeholder for this registry from
                // being added after the loop.
                nuget |= provider.Url_Text == "https://api.nuget.org/v3/index.json";
                npm |= provider.Url_Text == "https://registry.npmjs.org";
                pypi |= provider.Url_Text == "https://pypi.org/";
                pub |= provider.Url_Text == "https://pub.dev";
                maven |= provider.Url_Text == "https://repo1.maven.org/maven2";
                conda_main |= provider.Url_Text == "https://repo.anaconda.com/pkgs/main/";
                conda_forge |= provider.Url_Text == "https://conda.anaconda.org/conda-forge/";
                gem |= provider.Url_Text == "https://api.rubygems.org/";
                cran |= provider.Url_Text == "https://cran.r-project.org/";
                cargo |= provider.Url_Text == "https://index.crates.io";
                composer |= provider.Url_Text == "https://packagist.org";
                conan |= provider.Url_Text == "https://center2.conan.io";

                table.AddRow(new AhTableRow(
                    GetPackageType(provider.PackageType_Name),
                    provider.Url_Text,
                    GetFilters(provider.RMetadataProvider_Configuration.Value),
                    GetEntryCount(provider.RMetadataProvider_Id),
                    new AhTableCell(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(DeleteProvider, provider.RMetadataProvider_Id), isDefault ? "disable" : "delete")
                        {
                            ConfirmationMessage = isDefault ? "Are you sure you want to deactivate and clear this metadata cache?\n\nThis will delete all cached data." : "Are you sure you want to delete this metadata cache?",
                            RefreshOnClose = true
                        },
                        " | ",
                        new A(EditProviderPage.BuildUrl(provider.RMetadataProvider_Id), "edit").ToModalLink()
                    )
                ));
            }

            // Each missing default adds a placeholder row. For example, with only a stored nuget
            // provider, eleven disabled rows follow the stored one.
            if (!nuget)
                table.AddRow(GetDefaultRow("nuget", "https://api.nuget.org/v3/index.json"));
            if (!npm)
                table.AddRow(GetDefaultRow("npm", "https://registry.npmjs.org"));
            if (!pypi)
                table.AddRow(GetDefaultRow("pypi", "https://pypi.org/"));
            if (!pub)
                table.AddRow(GetDefaultRow("pub", "https://pub.dev"));
            if (!maven)
                table.AddRow(GetDefaultRow("maven", "https://repo1.maven.org/maven2"));
            if (!conda_main)
                table.AddRow(GetDefaultRow("conda", "https://repo.anaconda.com/pkgs/main/"));
            // The two Conda defaults share the "conda" type and are told apart only by URL, so
            // each has its own flag and row.
            if (!conda_forge)
                table.AddRow(GetDefaultRow("conda", "https://conda.anaconda.org/conda-forge/"));
            if (!gem)
                table.AddRow(GetDefaultRow("gem", "https://api.rubygems.org/"));
            if (!cran)
                table.AddRow(GetDefaultRow("cran", "https://cran.r-project.org/"));
            if (!cargo)
                table.AddRow(GetDefaultRow("cargo", "https://index.crates.io"));
            if (!composer)
                table.AddRow(GetDefaultRow("composer", "https://packagist.org"));
            if (!conan)
                table.AddRow(GetDefaultRow("conan", "https://center2.conan.io"));

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer
                {
                    new InfoBox(
                        InfoBoxType.Information,
                        new H2("OSS Metadata Caching is a ProGet Enterprise Feature"),
                        new P("Note that this feature requires ProGet Enterprise, but you can still configure and use OSS metadata caches for evaluation purposes.")
                    ) { Visible = !LicensingInformation.IsEnterpriseEdition },
                    new InfoBox(
                        InfoBoxType.Important,
                        new P("A connector for the public Conda repository is required."),
                        new ActionButtonContainer(new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors"))
                    ) { Visible = conda_main && !existingConnectors.Any(c => c.Connector_Url == "https://repo.anaconda.com/pkgs/main/") },
                    new InfoBox(
                        InfoBoxType.Important,
                        new P("A connector for the public Conda Forge repository is required."),
                        new ActionButtonContainer(new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors"))
                    ) { Visible = conda_forge && !existingConnectors.Any(c => c.Connector_Url == "https://conda.anaconda.org/conda-forge/") },
                    new InfoBox(
                        InfoBoxType.Important,
                        new P("A connector for the public CRAN repository is required."),
                        new ActionButtonContainer(new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors"))
                    ) { Visible = cran && !existingConnectors.Any(c => c.Connector_Url == "https://cran.r-project.org/") },
                    new Div(table) { Class = "border-box" }
                }
            );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
        public static async Task DeleteProvider(int rMetadataProviderId)
        {
            // The provider-cache reset runs only after the database delete has completed.
            await DB.RMetadata_DeleteProviderAsync(rMetadataProviderId);
            RMetadataMan.ResetProviderCache();
        }

        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
        public static async Task EnableProvider(string package, string url)
        {
            // Enabling stores a provider with a fresh default configuration (no patterns) and null
            // for the final argument, then resets the provider cache.
            await DB.RMetadata_CreateOrUpdateProviderAsync(package, url, Persistence.SerializeToPersistedObjectXml(new RMetadataProviderConfig()), null);
            RMetadataMan.ResetProviderCache();
        }

        /// <summary>
        /// Placeholder rows skip GetEntryCount and always show "Disabled", whatever the licence
        /// edition.
        /// </summary>
        internal static AhTableRow GetDefaultRow(string type, string url) => new AhTableRow(
            GetPackageType(type),
            url,
            new I("-"),
            new InfoBlock(InfoBlockType.Warning, "Disabled") { Solid = false },
            new ActionHyperLink(ActionHandlerDirective.CreateAsync<string, string>(EnableProvider, type, url), "enable")
            {
                RefreshOnClose = true
            }
        );

        /// <summary>
        /// Search patterns come first as code, followed by ignore patterns as struck-through code.
        /// For example, a search pattern "a*" and an ignore pattern "b" render as a*, then a
        /// struck-through b.
        /// </summary>
        internal static object GetFilters(RMetadataProviderConfig config)
        {
            var filters = new List<SimplePageControl>();

            // A null pattern list is treated as empty.
            foreach (var p in config.SearchPatterns ?? [])
                filters.Add(new Element("code", p));

            foreach (var p in config.IgnorePatterns ?? [])
                filters.Add(new Element("s", new Element("code", p)));

            if (filters.Count == 0)
                return new I("none");

            // A comma precedes every item except the first, because the separator is hidden when
            // the index is 0.
            return new SimplePageControl(filters.Select((o, i) => new SimplePageControl(o, new LiteralHtml(", ") { Visible = i > 0 })));
        }

        /// <summary>
        /// The type string is used both as a CSS class for the icon and, through FeedTypes, to look
        /// up the display name.
        /// </summary>
        internal static object GetPackageType(string packageType)
        {
            return (
                new Div(
                    new Div { Classes = { "feed-icon", packageType } },
                    FeedTypes.GetName(FeedTypes.FromPUrlPackageType(packageType))
                )
            );
        }

        internal static object GetEntryCount(int? rMetadataProviderId)
        {
            // The edition check comes first, so on non-Enterprise editions the database is not
            // queried at all.
            if (!LicensingInformation.IsEnterpriseEdition)
            {
                return new InfoBlock(InfoBlockType.Warning, "Not Available")
                {
                    Solid = false,
                    Title = "This feature requires ProGet Enterprise Edition"
                };
            }

            // A null id returns the "None" block before the id's Value is used below.
            if (rMetadataProviderId == null)
            {
                return new InfoBlock(InfoBlockType.Information, "None")
                {
                    Solid = false,
                    Title = "No connectors to this repository exist; create a connector to enable this repository"
                };
            }

            var matched = DB.RMetadata_GetPackageVersions(rMetadataProviderId);
            if (matched.Count > 0)
            {
                // Sorting by LastSearch_Date descending makes First the most recently searched
                // entry. So three entries show "3 entries (last on <that date>)".
                var firstEntry = matched.OrderByDescending(v => v.LastSearch_Date).First();
                var url = ListMetadataPage.BuildUrl(rMetadataProviderId.Value);
                return new A(url, $"{matched.Count} entries (last on {firstEntry.LastSearch_Date.ToShortDateString()})");
            }

            // An empty result still links to the metadata list, so the provider's listing page
            // stays reachable.
            return new A(ListMetadataPage.BuildUrl(rMetadataProviderId.Value), "0 entries");
        }

        protected override void AddSideBySideResources()
        {
            // The page's own stylesheet is loaded from a path alongside the page source name.
            this.IncludeClientResource(new StylesheetResource("/pages/administration/rmetadata/ossmetadatacachepage.cs.css"));
        }
    }
}
