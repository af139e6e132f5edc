/*
 * Administration page that lists installed extensions, leaving out the core ones, together with
 * what the configured gallery offers. The server first renders the installed list without gallery
 * data. The client script then calls GetExtensionsAsync, which matches installed extensions to
 * gallery entries by name, ignoring case and spaces. That call fills in latest versions and update
 * flags and lists gallery extensions not yet installed. A postback button reloads extensions and
 * redirects back here.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[PageTitle("Extensions")]
[CanonicalUrl("/administration/extensions")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
internal sealed class ExtensionsOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// These names are left out of every list; Contains on this array compares case-sensitively.
    /// </summary>
    private static readonly string[] CoreExtensionNames = ["ProGetCore", "ProGetCoreEx", "PrivobexSDK"];
    private static readonly string ProductLogoUrl = "/Resources/Images/Layout/logo.svg";
    private static readonly string ProductCode = "PG";

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>();

    protected override void CreateChildControls()
    {
        // The gallery entry is null here, so latestVersion is null and updateAvailable false until
        // the Ajax data arrives.
        var installedExtensions = ExtensionsManager.GetExtensions()
            .Where(e => !CoreExtensionNames.Contains(e.Name))
            .OrderBy(e => e.Name)
            .Select(e => new ExtensionJsonData(null, e))
            .ToList();

        var breadcrumb = new Breadcrumb();
        breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    breadcrumb,
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new KnockoutContainer(this)
                {
                    EntryPoint = "ExtensionsOverviewPage.Init",
                    GetInputArguments = c => new
                    {
                        catalogUri = Web.Handlers.Ajax.GetUrl(new Func<Task<object>>(GetExtensionsAsync)),
                        controllerId = c.ID,
                        installedExtensions,
                        productCode = ProductCode,
                        productLogoUrl = ProductLogoUrl
                    },
                    AdditionalDependencies = { Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_modal }
                },
                new ActionButtonContainer(
                    new PostBackButtonLink("Reload Extensions", () => {
                        ExtensionsManager.Reload();
                        // Redirecting after the reload makes the page build its lists again from
                        // the reloaded extensions.
                        this.Context.Response.Redirect(BuildUrl());
                    })
                ),
                new TitledContainer(
                    "Create Your Own Extension",
                    new P("Check out the ", new A("https://vendor.example/support/tutorials/proget/compile-and-deploy-a-custom-proget-extension", "Extending ProGet") { Target = "_blank" }, " tutorial to learn how to extend ProGet and add your own Package Stores, Package Filters, and more.")
                )
            )
        );
    }

    [Privobex.Web.Handlers.AjaxMethod]
    public static async Task<object> GetExtensionsAsync()
    {
        try
        {
            var client = new Privobex.ProGet.Den.ExtensionFeedClient(ExtensionsUrl);
            // Installed names are compared ignoring case and spaces, so "My Ext" and "myext" count
            // as the same extension.
            var installedExtensions = ExtensionsManager.GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .Select(e => e.Name)
                .ToHashSet(ExtensionNameComparer.IgnoreSpaces);

            // Keyed by Title with the same comparer. Two titles differing only in case or spaces
            // make ToDictionary throw, which lands in the catch below.
            var availableExtensions = (await client.GetExtensionsAsync())
                .ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);

            string? error = null;

            return new
            {
                installed = ExtensionsManager.GetExtensions()
                    .Where(e => !CoreExtensionNames.Contains(e.Name))
                    .OrderBy(e => e.Name)
                    .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e)),
                available = availableExtensions.Values
                    .Where(e => !installedExtensions.Contains(e.Title))
                    .OrderBy(e => e.Title)
                    .Select(e => new ExtensionJsonData(e, null)),
                errorMessage = error
            };
        }
        catch (Exception ex)
        {
            // On failure the result carries only errorMessage, with no installed or available
            // lists.
            return new { errorMessage = "There was an error contacting the extension gallery: " + ex.Message };
        }
    }

    /// <summary>
    /// Merges one installed extension and its gallery entry, either of which may be null, into the
    /// properties handed to the client.
    /// </summary>
    private sealed class ExtensionJsonData
    {
        public ExtensionJsonData(Den.RemoteExtensionInfo? available, Extensibility.PrivobexExtension? installed)
        {
            // Prefers the installed name, then the gallery title, then a file name taken from the
            // installed path, which falls back to "(unknown)".
            this.name = installed?.Name ?? available?.Title ?? IO.PathEx.GetFileName(installed?.Path ?? "(unknown)");
            // Falls back to the installed name with spaces removed, e.g. "My Ext" becomes "MyExt".
            this.denName = available?.Name ?? installed?.Name?.Replace(" ", "");
            this.icon = installed?.IconUrl ?? available?.IconUrl;
            this.latestVersion = available?.Version?.ToString();

            this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message);

            if (installed is not null)
            {
                if (installed?.Version != null)
                {
                    this.installedVersion = installed.Version.ToString();
                    if (available != null)
                    {
                        // Set only when both versions are known. A gallery 2.1 against an
                        // installed 2.0 gives true; equal versions give false.
                        this.updateAvailable = available.Version > installed.Version;
                    }
                }

                if (installed.LoadResult != null)
                {
                    // loaded stays false when there is no load result.
                    this.loaded = installed.LoadResult.Loaded;
                }
            }
        }

        public string name { get; }
        public string? denName { get; }
        public string? icon { get; }
        public string? installedVersion { get; }
        public string? latestVersion { get; }
        public bool updateAvailable { get; }
        public bool loaded { get; }
        /// <summary>
        /// Gets the description shown in the extensions overview page; the installed description takes priority over available.
        /// </summary>
        public string? description { get; }
    }

    /// <summary>
    /// Equals and GetHashCode both strip spaces and ignore case, so they agree. That agreement is
    /// what lets the HashSet and Dictionary above match "My Ext" with "myext".
    /// </summary>
    private sealed class ExtensionNameComparer : System.Collections.Generic.IEqualityComparer<string>
    {
        public static readonly System.Collections.Generic.IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer();
        public bool Equals(string? x, string? y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));
        public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", ""));
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Web.ClientResources.StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.css"));
        this.IncludeClientResource(new Web.ClientResources.JavascriptResource("/pages/administration/extensions/extensionsoverviewpage.cs.js"));
        // The dark-mode stylesheet is added after the base stylesheet.
        if (IsDarkModeEnabled)
            this.IncludeClientResource(new Web.ClientResources.StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.darkmode.css"));
    }

    /// <summary>
    /// This is the same setting ExtensionUpdater downloads from, so the listing and the install use
    /// one feed.
    /// </summary>
    private static string ExtensionsUrl => ProGetConfig.Extensions.UpdateFeedUrl;
}
