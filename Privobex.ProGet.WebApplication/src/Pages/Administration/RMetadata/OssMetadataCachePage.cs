/*
 * Lists each stored OSS metadata provider with its source URL, filters, cached-entry count and
 * actions. After those rows it adds an "enable" row for each of twelve well-known public registry
 * URLs that no stored provider uses. Enabling, disabling and deleting run as AJAX methods. Each
 * one changes the provider table, resets RMetadataMan's provider cache and refreshes the page on
 * close. Warnings appear when a Conda, Conda Forge or CRAN provider exists but no connector uses
 * the same URL.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata;

[CanonicalUrl("/administration/ossmetadatacache")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
[PageTitle("OSS Metadata Updating & Caching")]
internal sealed class OssMetadataCachePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OssMetadataCachePage>();

    protected override async Task CreateChildControlsAsync()
    {
        var providers = await DB.RMetadata_GetProvidersAsync();
        var connectors = await DB.Connectors_GetConnectorsAsync();

        var list = new AhTable(
            new AhTableHeaderRow("Package Type", "Source URL", "Filters", "Cached Entries", ""),
            []
            );

        // There is one flag per well-known URL. Each is set while walking the stored providers and
        // used after the loop to add default rows only for URLs that are missing. Conda has two
        // flags because it has two distinct public URLs.
        var npmExists = false;
        var nugetExists = false;
        var pypiExists = false;
        var pubExists = false;
        var mavenExists = false;
        var condaExists = false;
        var condaExists2 = false;
        var gemExists = false;
        var rExists = false;
        var cargoExists = false;
        var composerExists = false;
        var conanExists = false;
        foreach (var provider in providers)
        {
            var isDefaultProvider = provider.Url_Text == "https://api.nuget.org/v3/index.json"
                || provider.Url_Text == "https://registry.npmjs.org"
                || provider.Url_Text == "https://pypi.org/"
                || provider.Url_Text == "https://pub.dev"
                || provider.Url_Text == "https://repo1.maven.org/maven2"
                || provider.Url_Text == "https://api.rubygems.org/"
                || provider.Url_Text == "https://repo.anaconda.com/pkgs/main/"
                || provider.Url_Text == "https://conda.anaconda.org/conda-forge/"
                || provider.Url_Text == "https://cran.r-project.org/"
                || provider.Url_Text == "https://index.crates.io"
                || provider.Url_Text == "https://packagist.org"
                || provider.Url_Text == "https://center2.conan.io";

            // With |=, a flag stays true once any provider has matched, so duplicate providers for
            // the same URL do no harm.
            nugetExists |= provider.Url_Text == "https://api.nuget.org/v3/index.json";
            npmExists |= provider.Url_Text == "https://registry.npmjs.org";
            pypiExists |= provider.Url_Text == "https://pypi.org/";
            pubExists |= provider.Url_Text == "https://pub.dev";
            mavenExists |= provider.Url_Text == "https://repo1.maven.org/maven2";
            condaExists |= provider.Url_Text == "https://repo.anaconda.com/pkgs/main/";
            condaExists2 |= provider.Url_Text == "https://conda.anaconda.org/conda-forge/";
            gemExists |= provider.Url_Text == "https://api.rubygems.org/";
            rExists |= provider.Url_Text == "https://cran.r-project.org/";
            cargoExists |= provider.Url_Text == "https://index.crates.io";
            composerExists |= provider.Url_Text == "https://packagist.org";
            conanExists |= provider.Url_Text == "https://center2.conan.io";

            // Both action links call DeleteProvider, and only one is visible: "disable" for a
            // default URL, "delete" otherwise. After a default is disabled its flag stays false on
            // the next load, so that URL comes back as an "enable" row.
            list.AddRow(new AhTableRow(
                CreateIconDisplay(provider.PackageType_Name),
                provider.Url_Text,
                CreateFilterDisplay(provider.RMetadataProvider_Configuration.Value),
                CreateEntriesDisplay(provider.RMetadataProvider_Id),
                new AhTableCell(
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(DeleteProvider, provider.RMetadataProvider_Id), "disable")
                        {
                            Visible = isDefaultProvider,
                            ConfirmationMessage = "Are you sure you want to deactivate and clear this metadata cache?\n\nThis will delete all cached data.",
                            RefreshOnClose = true
                        },
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(DeleteProvider, provider.RMetadataProvider_Id), "delete")
                        {
                            Visible = !isDefaultProvider,
                            ConfirmationMessage = "Are you sure you want to delete this metadata cache?",
                            RefreshOnClose = true
                        },
                        " | ",
                        new A(EditProviderPage.BuildUrl(provider.RMetadataProvider_Id), "edit").ToModalLink()
                    )
                ));
        }

        // Missing default rows are appended after all stored providers, in this fixed order.
        if (!nugetExists)
        {
            list.AddRow(CreateDefaultProviderRow("nuget", "https://api.nuget.org/v3/index.json"));
        }

        if (!npmExists)
        {
            list.AddRow(CreateDefaultProviderRow("npm", "https://registry.npmjs.org"));
        }

        if (!pypiExists)
        {
            list.AddRow(CreateDefaultProviderRow("pypi", "https://pypi.org/"));
        }

        if (!pubExists)
        {
            list.AddRow(CreateDefaultProviderRow("pub", "https://pub.dev"));
        }

        if (!mavenExists)
        {
            list.AddRow(CreateDefaultProviderRow("maven", "https://repo1.maven.org/maven2"));
        }

        if (!condaExists)
        {
            list.AddRow(CreateDefaultProviderRow("conda", "https://repo.anaconda.com/pkgs/main/"));
        }

        // Both Conda rows use the "conda" type and differ only by URL. That is why they need
        // separate flags.
        if (!condaExists2)
        {
            list.AddRow(CreateDefaultProviderRow("conda", "https://conda.anaconda.org/conda-forge/"));
        }

        if (!gemExists)
        {
            list.AddRow(CreateDefaultProviderRow("gem", "https://api.rubygems.org/"));
        }

        if (!rExists)
        {
            list.AddRow(CreateDefaultProviderRow("cran", "https://cran.r-project.org/"));
        }

        if (!cargoExists)
        {
            list.AddRow(CreateDefaultProviderRow("cargo", "https://index.crates.io"));
        }

        if (!composerExists)
        {
            list.AddRow(CreateDefaultProviderRow("composer", "https://packagist.org"));
        }

        if (!conanExists)
        {
            list.AddRow(CreateDefaultProviderRow("conan", "https://center2.conan.io"));
        }

        // The enterprise note is shown only outside the Enterprise edition. Each connector warning
        // requires both its flag and the absence of a connector with exactly that URL.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                InfoBox.Info(
                    new H2("📢 OSS Metadata Caching is a ProGet 2025 Preview Feature"),
                    new P("ProGet can cache and update metadata for open source packages you're using from public repositories like NuGet.org and npmjs.org. This helps you ensure the packages you're using haven't been deprecated, unlisted, or are outdated. See the ", PrivobexDocsLink.OssMetadataCache("OSS Metadata Updating & Caching"), " documentation to learn more."),
                    new P("Note that this feature requires ProGet Enterprise, but you can still configure and use OSS metadata caches for evaluation purposes."){ Visible = !Licensing.LicensingInformation.IsEnterpriseEdition }
                ),
                new InfoBox(
                    InfoBoxType.Impediment,
                    new P("A connector for the public Conda repository is required."),
                    new ActionButtonContainer(
                        new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors")
                    )
                ) { Visible = condaExists && !connectors.Any(c => c.Connector_Url == "https://repo.anaconda.com/pkgs/main/") },
                new InfoBox(
                    InfoBoxType.Impediment,
                    new P("A connector for the public Conda Forge repository is required."),
                    new ActionButtonContainer(
                        new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors")
                    )
                ) { Visible = condaExists2 && !connectors.Any(c => c.Connector_Url == "https://conda.anaconda.org/conda-forge/") },
                new InfoBox(
                    InfoBoxType.Impediment,
                    new P("A connector for the public CRAN repository is required."),
                    new ActionButtonContainer(
                        new ButtonLink(ListConnectorsPage.BuildUrl(), "Manage Connectors")
                    )
                ) { Visible = rExists && !connectors.Any(c => c.Connector_Url == "https://cran.r-project.org/") },
                list
            )
        );
    }

    /// <summary>
    /// Deletes the provider record first and then resets RMetadataMan's provider cache. Both the
    /// "disable" and "delete" links land here.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
    public static async Task DeleteProvider(int rMetadataProviderId)
    {
        await DB.RMetadata_DeleteProviderAsync(rMetadataProviderId);
        RMetadataMan.ResetProviderCache();
    }

    /// <summary>
    /// Creates or updates a provider for the given type and URL with a newly constructed
    /// RMetadataProviderConfig, so filters start as that constructor leaves them. The cache is
    /// reset afterward, as in DeleteProvider.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
    public static async Task EnableProvider(string package, string url)
    {
        await DB.RMetadata_CreateOrUpdateProviderAsync(
            package,
            url,
            Persistence.SerializeToPersistedObjectXml(new RMetadataProviderConfig())
        );
        RMetadataMan.ResetProviderCache();
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/rmetadata/ossmetadatacachepage.cs.css"));
    }

    /// <summary>
    /// The type string serves as the icon's CSS class and as the package type passed to
    /// EnableProvider. The filter cell shows "-" and the entries cell shows "Disabled" because
    /// nothing is stored yet.
    /// </summary>
    internal static AhTableRow CreateDefaultProviderRow(string type, string url)
    {
        return new AhTableRow(
            CreateIconDisplay(type),
            url,
            new I("-"),
            new InfoBlock(InfoBlockType.Information, "Disabled") { Solid = false },
            new ActionHyperLink(ActionHandlerDirective.CreateAsync<string, string>(EnableProvider, type, url), "enable") { RefreshOnClose = true }
        );
    }

    /// <summary>
    /// Search patterns are shown as code and ignore patterns as struck-through code, searches
    /// first. Null lists count as empty. For example, search ["a*"] and ignore ["b*"] render as a*,
    /// then struck-through b*. A comma comes before every item except the first, and "none" is
    /// shown when both lists are empty.
    /// </summary>
    internal static object CreateFilterDisplay(RMetadataProviderConfig config)
    {
        var strings = new List<SimplePageControl>();
        foreach (var s in config.SearchPatterns ?? [])
        {
            strings.Add(new Element("code", s));
        }
        foreach (var s in config.IgnorePatterns ?? [])
        {
            strings.Add(new Element("s", new Element("code", s)));
        }

        if (strings.Count == 0)
            return new I("none");

        return new SimplePageControl(
            strings.Select(
                (o, i) => new SimplePageControl(
                    o,
                    new LiteralHtml(", "){ Visible = i > 0 }
                )
            )
        );
    }

    /// <summary>
    /// The inner div gets the classes feed-icon and the package type for styling. The visible name
    /// comes from mapping the package type through FeedTypes.
    /// </summary>
    internal static object CreateIconDisplay(string packageType)
    {
        return new Div(
            new Div().WithClass("feed-icon", packageType),
            FeedTypes.GetName(FeedTypes.FromPUrlPackageType(packageType))
        );
    }

    /// <summary>
    /// The licence check comes first, so outside the Enterprise edition no database query is made.
    /// A null id gives "None". Otherwise every stored package version for the provider is loaded.
    /// The link text gives the count and the most recent LastSearch_Date, for example "3 entries
    /// (last on …)", or "0 entries".
    /// </summary>
    internal static object CreateEntriesDisplay(int? rMetadataProviderId)
    {
        if (!Licensing.LicensingInformation.IsEnterpriseEdition)
        {
            return new InfoBlock(InfoBlockType.Information, "Not Available")
            {
                Solid = false,
                Title = "This feature requires ProGet Enterprise Edition"
            };
        }

        if (rMetadataProviderId == null)
        {
            return new InfoBlock(InfoBlockType.Impediment, "None")
            {
                Solid = false,
                Title = "No connectors to this repository exist; create a connector to enable this repository"
            };
        }

        var packageMetadata = DB.RMetadata_GetPackageVersions(rMetadataProviderId);

        if (packageMetadata.Count > 0)
        {
            // First() cannot fail here because the list has at least one entry.
            var lastVersionMetadata = packageMetadata.OrderByDescending(v => v.LastSearch_Date).First();
            var url = ListMetadataPage.BuildUrl(rMetadataProviderId.Value);
            return new A(url, $"{packageMetadata.Count} entries (last on {lastVersionMetadata.LastSearch_Date.ToShortDateString()})");
        }

        return new A(ListMetadataPage.BuildUrl(rMetadataProviderId.Value), "0 entries");
    }
}
