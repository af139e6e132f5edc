/*
 * Renders the administration page that lists installed, locally unloaded and feed-available
 * extensions, with an alert banner and an optional bulk-install mode. It also exposes two Ajax
 * endpoints: one returns installed and not-installed extension data as an object, and one proxies
 * extension icons. The page reads the remote extension feed and the local extension package path,
 * and swallows failures in either so the page still renders. Installed extensions are matched to
 * feed entries by name through a comparer that ignores spaces and case. ExtensionJsonData merges a
 * feed entry and an installed extension into one row model that drives all the tables.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web;
using Privobex.Extensibility;
using Privobex.ProGet.Den;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Security;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

/// <summary>
/// Only users granted the ChangeConfiguration task can reach this page.
/// </summary>
[PageTitle("Extensions"), CanonicalUrl("/administration/extensions"), SecuredTaskRequired(ProGetSecuredTask.ChangeConfiguration)]
internal sealed class ExtensionsOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// When true, the page hides the alert, installed, unloaded and custom-extension sections, and
    /// makes the available table selectable for multi-install.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkInstall { get; set; }

    /// <summary>
    /// A null argument is passed through to Arg unchanged, which lets callers build the plain page
    /// URL or the bulk-install URL.
    /// </summary>
    public static string BuildUrl(bool? bulkInstall = default) => BuildUrl<ExtensionsOverviewPage>(Arg(nameof(BulkInstall), bulkInstall));

    private static string ExtensionsUrl => ProGetConfig.Extensions.UpdateFeedUrl;

    /// <summary>
    /// Extensions with these exact names are excluded from the installed list and the Ajax result.
    /// The check uses ordinal Contains, not the space-ignoring comparer.
    /// </summary>
    static readonly string[] CoreExtensionNames = ["ProGetCore", "ProGetCoreEx", "PrivobexSDK", "ProGet"];

    protected override async Task CreateChildControlsAsync() 
    {
        // Starts empty so that a feed that cannot be reached, or a ToDictionary that throws on
        // duplicate titles, leaves no feed data rather than failing the page.
        var availableExtensions = new Dictionary<string, PrivobexDenExtension>();

        try
        {
            var client = new PrivobexDenClient(ExtensionsUrl);
            var result = await client.GetExtensionsAsync(false);
            // Keys are feed titles, so installed extension names like "Privobex Core" later find
            // the feed entry titled "PrivobexCore".
            availableExtensions = result.ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);
        }
        catch
        {
        }

        var allExtensions = ExtensionsManager.GetExtensions();

        // Each installed, non-core extension is paired with its feed entry, or null when the feed
        // has none; the pair decides the version columns and the update flag.
        var installedExtensions = allExtensions
            .Where(e => !CoreExtensionNames.Contains(e.Name))
            .OrderBy(e => e.Name)
            .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e))
            .ToList();

        // Display names of installed extensions are used to drop feed entries that are already
        // installed from the new-extensions list.
        var installedExtensionTitles = installedExtensions
            .Select(e => e.name)
            .ToHashSet(ExtensionNameComparer.IgnoreSpaces);

        // Packages in the local extensions path whose name matches no installed extension's
        // denName are reported as unloaded; errors while enumerating are swallowed.
        var unloadedExtensions = new List<PrivobexDenExtension>();
        try
        {
            var unpackClient = new UniversalFeedClient(ProGetConfig.Extensions.ExtensionsPath);
            await foreach (var package in unpackClient.EnumeratePackageVersionsAsync())
            {
                if (PrivobexDenExtension.TryCreate(package, out var extension) && !installedExtensions.Any(e => e.denName == extension.Name))
                    unloadedExtensions.Add(extension);
            }
        }
        catch
        {
        }

        // A feed entry is offered only if it is not installed and its major version equals the SDK
        // major. The query is lazy and is re-enumerated each time it is read.
        var newExtensions = availableExtensions.Values
            .Where(e => !installedExtensionTitles.Contains(e.Title))
            .Where(e => e.Version.Major == ExtensionsManager.SdkMajorVersion)
            .OrderBy(e => e.Title)
            .Select(e => new ExtensionJsonData(e, null));

        // Materialized once because it is read for the alert choice, the name list and the
        // update-all link.
        var updates = installedExtensions.Where(e => e.updateAvailable).ToArray();

        // Both tables are built before the alert and containers because the restore link and the
        // bulk button refer to them for partial re-rendering.
        var installedExtensionTable = CreateInstalledExtensions();
        var availableExtensionsTable = CreateAvailableExtensions();

        var extensionsSettings = new SimplePageControl(
            new P("A lot of ProGet's functionality is delivered through extensions (plug-ins) that are shared across our products; many of these extensions will be updated when you upgrade ProGet, but you can also install new extensions or upgrade extensions without upgrading ProGet itself."),
            new Ul(
                new Li("Extension download source: ", new I(GetExtensionsUrlType())),
                new Li("Extension download path: ", new I(ProGetConfig.Extensions.ExtensionsPath))
            )
        );

        // Only PrivobexCore is checked; it counts as missing when no extension has that exact name
        // or when its load result reports that it did not load.
        var missingExtensions = from name in new[] { "PrivobexCore" }
                                let extension = allExtensions.FirstOrDefault(e => e.Name == name)
                                where extension is null || !extension.LoadResult.Loaded
                                select name;

        // Precedence is a missing core extension first, then pending updates, then the all-current
        // success box. Only the first matching state is shown.
        var alert = missingExtensions.Any()
            ? InfoBox.Warning(
                new H2("Required Extensions Missing"),
                new P($"The following built-in extensions are not loaded: ", string.Join(", ", missingExtensions), $". This usually means that there was an error while loading extensions, such as an invalid cache path, but it may also be resolved by reloading the extensions."),
                new P("See the ", new A(DiagnosticCenterPage.BuildUrl("Extension Loader"), "diagnostic center"), " for more details."),
                new ActionButtonContainer(new MultiButtonLink(
                            new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink()
                        ))
                )
            : updates.Any()
            ? InfoBox.Info(
                new H2("ProGet Extension Updates Are Available"),
                new P($"There are updates available for {GetUpdateNames()}."),
                extensionsSettings,
                new ActionButtonContainer(new MultiButtonLink(
                            new A(InstallExtensionsPage.BuildUrl(string.Join(',', updates.Select(e => e.denName))), "Update Installed Extensions").ToModalLink(),
                            new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink()
                        ))
                )
            : InfoBox.Success(
                new H2("ProGet's Extensions Are All Current"),
                extensionsSettings,
                new ActionButtonContainer(
                    new ActionButtonContainer(new ButtonLink(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink())
                )
            );

        // The alert is hidden in bulk mode, leaving only the bulk banner and the available table
        // to act on.
        alert.Visible = !BulkInstall;

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                alert,
                new TitledContainer(new TitledContainerHeading("Installed Extensions", new A(RestoreOldVersionsPage.BuildUrl(), "restore old versions").ToModalLink(new PartialRenderDirective(installedExtensionTable, availableExtensionsTable))), installedExtensionTable) { Visible = !BulkInstall },
                new TitledContainer(
                    new TitledContainerHeading("Unloaded Extensions", new A(InstallExtensionsPage.BuildUrl(string.Join(',', unloadedExtensions.Select(e => (e, newVersion: availableExtensions.GetValueOrDefault(e.Title))).Where(a => a.newVersion?.Version.Major == ExtensionsManager.SdkMajorVersion).Select(a => a.e.Name))), "update all").ToModalLink()),
                    CreateUnloadedExtensionTable()
                )
                {
                    // The section is shown only outside bulk mode and only when at least one
                    // unloaded package was found.
                    Visible = !BulkInstall && unloadedExtensions.Count > 0
                },
                new InfoBox(InfoBoxType.Info, [new A() {Attributes = { { "name", "bulk-install" } } }, new P($"Bulk Installation Mode is currently enabled, which allows you to install multiple extensions by selecting them and using one of the buttons below"), new ActionButtonContainer(new BulkEditButtonLink(InstallExtensionsPage.BuildUrl(), "Install selected", availableExtensionsTable) { UpdateOnClose = new PartialRenderDirective(installedExtensionTable, availableExtensionsTable), Color = ButtonColor.Primary, Solid = true, ValuesPropertyName = nameof(InstallExtensionsPage.Extensions) }, new ButtonLink(BuildUrl(), "Exit bulk installation") { Solid = false, Color = ButtonColor.Secondary })]) { Visible = BulkInstall},
                new TitledContainer(
                    new TitledContainerHeading("Available Extensions", new A(BuildUrl(true) + "#bulk-install", "bulk install") { Visible = !BulkInstall }),
                    availableExtensionsTable
                ),
                new TitledContainer(
                    "Create Your Own Extension",
                    new P("Check out the ", Controls.PrivobexDocsLink.Extensions("Extending ProGet"), " documentation to learn how to extend ProGet and add your own Operations, Variable Functions, and more.") { Style = "margin-bottom: 25px;" },
                    new ActionButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload Custom Extension").ToModalLink())
                ) { Visible = !BulkInstall }
            )
        );

        // The return ends the method body; the local functions below capture the locals above and
        // run only when they are called during construction.
        return;

        // Builds the table of feed extensions that can be installed, excluding names already
        // present as unloaded local packages. Icons are routed through the DownloadPackageIcon
        // Ajax proxy, or fall back to the default logo when no icon URL exists.
        AhTable CreateAvailableExtensions()
        {
            var extensionsTable = new AhTable(
                headerRow: new("Name", "Latest Version", "Description"),
                rows: (from e in newExtensions
                          where !unloadedExtensions.Any(u => u.Name == e.denName)
                          select new AhTableRow(
                              new AhTableCell(
                                  new Img(e.icon is not null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(e.icon): "/resources/images/layout/logo.svg", e.name),
                                  new A(InstallExtensionVersionPage.BuildUrl(e.denName), e.name ?? "(unknown)") { Visible = !BulkInstall}.ToModalLink(),
                                  new Span(e.name) { Visible = BulkInstall }
                              ) { Class = "name" },
                              e.latestVersion,
                              new Span(e.description) { Class = "description" }
                          ) { DataId = e.denName }).ToArray()
            )
            {
                // Row selection is enabled only in bulk mode.
                AllowSelecting = BulkInstall,
                ID = "available-extensions",
            };

            // The placeholder row is added when the new-extensions query yields nothing; it spans
            // all three columns.
            if (newExtensions.Count() <= 0)
                extensionsTable.AddRow(new AhTableRow(new AhTableCell("There are no new extensions to install.") { ColumnSpan = 3 }));

            return extensionsTable;
        }

        // Builds one row per installed non-core extension. The update link in the last column is
        // visible only when the feed version is newer.
        AhTable CreateInstalledExtensions()
        {
            var extensionsTable = new AhTable(
                headerRow: new("Name", "Installed Version", "Latest Version", "Description", new AhTableHeaderCell()),
                rows: (from e in installedExtensions
                          select new AhTableRow(
                              new AhTableCell(
                                  new Img(e.icon is not null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(e.icon): "/resources/images/layout/logo.svg", e.name),
                                  new A(ExtensionDetailsPage.BuildUrl(e.name), e.name ?? "(unkown)")
                              )
                              { Class="name" },
                              GetInstalledVersionHtml(e),
                              e.latestVersion ?? "",
                              new Span(e.description ?? "") { Class = "description" },
                              new AhTableCell(new A(InstallExtensionsPage.BuildUrl(e.denName), "update"){ Visible = e.updateAvailable}.ToModalLink())
                          )).ToArray()
            );

            // The placeholder spans all five columns when no non-core extension is installed.
            if (installedExtensions.Count() <= 0)
                extensionsTable.AddRow(new AhTableRow(new AhTableCell("There are no extensions currently installed.") { ColumnSpan = 5 }));

            return extensionsTable;
        }

        // Builds the unloaded table row by row. The second cell holds the local package version
        // and the third holds the feed version, or an N/A block when the feed has no entry with
        // that title.
        AhTable CreateUnloadedExtensionTable()
        {
            var extensionsTable = new AhTable(
                new AhTableHeaderRow("Name", "Current Version", "Latest Version", "Description", new AhTableHeaderCell()),
                Array.Empty<AhTableRow>()
            );

            foreach (var unloaded in unloadedExtensions)
            {
                var row = new ExtensionJsonData(unloaded, null);
                object nameCell = new AhTableCell(
                    new Img(row.icon is not null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(row.icon) : "/resources/images/layout/logo.svg", row.name),
                    new A(InstallExtensionVersionPage.BuildUrl(row.denName), row.name ?? "(unknown)").ToModalLink()
                ) { Class = "name" };
                // The lookup uses the space-ignoring comparer on the display name; available stays
                // null when nothing is found.
                object currentVer = availableExtensions.TryGetValue(row.name, out var available) ? (object)available.Version : new InfoBlock(InfoBlockType.Error, "N/A") { Solid = false };
                object action = new AhTableCell(new A(InstallExtensionsPage.BuildUrl(row.denName ?? ""), "update").ToModalLink());

                // When the feed's major version differs from the SDK major, the row loses its
                // install link and update action and shows an N/A block titled with the old
                // version text.
                if (available is not null && available.Version.Major != ExtensionsManager.SdkMajorVersion)
                {
                    currentVer = new InfoBlock(InfoBlockType.Error, "N/A") { Solid = false, Title = $"{currentVer} is outdated" };
                    action = null;
                    nameCell = row.name;
                }

                extensionsTable.AddRow(new AhTableRow(
                    nameCell,
                    new InfoBlock(InfoBlockType.Error, row.latestVersion) { Solid = false },
                    currentVer,
                    new Span(row.description) { Class = "description" },
                    action
                ));
            }

            return extensionsTable;
        }

        // Joins update names into a readable list. For A, B and C it returns "A, B, and C", with a
        // comma before "and" once there are three or more; for A and B it returns "A and B"; for
        // one item it returns that name, and for none it returns an empty string.
        string GetUpdateNames()
        {     
            if (updates.Length > 1)
            {
                string message = string.Empty;
                for (int i = 0; i < updates.Length; i++)
                {
                    if (i == 0)
                    {
                        message += updates[i].name;
                        continue;
                    }
                    if (i == updates.Length - 1)
                    {
                        if (i != 1)
                            message += ",";
                        message += " and " + updates[i].name;
                        continue;
                    }
                    message += ", " + updates[i].name;
                }

                return message;
            }
            else
            {
                return updates?.FirstOrDefault()?.name ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Ajax variant of the page data. It returns Installed, NotInstalled and Error, and any
    /// failure, including a feed that cannot be reached, becomes an object holding only Error with
    /// the exception message.
    /// </summary>
    [AjaxMethod]
    public static async Task<object> GetExtensionsAsync()
    {
        try
        {
            var client = new PrivobexDenClient(ExtensionsUrl);

            var installedExtensions = ExtensionsManager.GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .Select(e => e.Name)
                .ToHashSet(ExtensionNameComparer.IgnoreSpaces);
            var allExtensions = await client.GetExtensionsAsync(false);
            var availableExtensions = allExtensions
                .Where(e => e != null)
                .ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);
            string error = null;

            return new
            {
                Installed = ExtensionsManager.GetExtensions()
                    .Where(e => !CoreExtensionNames.Contains(e.Name))
                    .OrderBy(e => e.Name)
                    .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e)),
                NotInstalled = availableExtensions.Values
                    .Where(e => !installedExtensions.Contains(e.Title))
                    .OrderBy(e => e.Title)
                    .Select(e => new ExtensionJsonData(e, null)),
                Error = error
            };
        }
        catch (Exception ex)
        {
            return new { Error = "There was an error contacting the extension gallery: " + ex.Message };
        }
    }

    /// <summary>
    /// Proxies an extension icon so the browser loads it from this server. Unknown URLs and any
    /// exception produce a 404, and a conditional request is forwarded so that an upstream 304 is
    /// passed back.
    /// </summary>
    [AjaxMethod]
    private static async Task DownloadPackageIcon(AhHttpContext context)
    {
        try
        {
            var iconUrl = context.Request.QueryString["iconUrl"];
            // Only URLs that match a known extension icon exactly are fetched.
            if (!await IsExtensionIconUrlAsync(iconUrl))
            {
                context.Response.StatusCode = 404;
                return;
            }

            var httpClient = SDK.CreateHttpClient();
            using var message = new HttpRequestMessage(HttpMethod.Get, iconUrl);
            // If-Modified-Since from request
            if (DateTimeOffset.TryParse(context.Request.Headers["If-Modified-Since"], out var ifModifiedSince))
            {
                message.Headers.IfModifiedSince = ifModifiedSince;
            }

            // The request-aborted token cancels the upstream fetch when the client disconnects.
            using var response = await httpClient.SendAsync(message, context.NativeContext.RequestAborted);
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            // Responses are marked publicly cacheable, and the upstream Last-Modified is copied so
            // that later requests can send If-Modified-Since.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            if (response.Content.Headers.LastModified.HasValue)
                context.Response.Cache.SetLastModified(response.Content.Headers.LastModified.Value.UtcDateTime);
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                context.Response.StatusCode = 304;
                context.Response.StatusDescription = "Not Modified";
            }
            else
            {
                await response.Content.CopyToAsync(context.Response.OutputStream, context.NativeContext.RequestAborted);
            }
        }
        catch
        {
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// Checks three sources in turn — installed extensions, the remote feed, then the local
    /// extension packages — and returns true on the first exact ordinal match. A failure in the
    /// feed or local source is swallowed so the next source is still checked.
    /// </summary>
    private static async Task<bool> IsExtensionIconUrlAsync(string iconUrl)
    {
        if (string.IsNullOrEmpty(iconUrl))
            return false;

        if (ExtensionsManager.GetExtensions().Any(e => string.Equals(e.IconUrl, iconUrl, StringComparison.Ordinal)))
            return true;

        try
        {
            var client = new PrivobexDenClient(ExtensionsUrl);
            var available = await client.GetExtensionsAsync(false);
            if (available.Any(e => e != null && string.Equals(e.IconUrl, iconUrl, StringComparison.Ordinal)))
                return true;
        }
        catch
        {
        }

        try
        {
            var unpackClient = new UniversalFeedClient(ProGetConfig.Extensions.ExtensionsPath);
            await foreach (var package in unpackClient.EnumeratePackageVersionsAsync())
            {
                if (PrivobexDenExtension.TryCreate(package, out var extension) && string.Equals(extension.IconUrl, iconUrl, StringComparison.Ordinal))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(new StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.css"));
    }

    /// <summary>
    /// Classifies the configured feed URL: after trimming trailing slashes it is compared
    /// case-insensitively against two known feed addresses, and anything else is reported as a
    /// custom feed.
    /// </summary>
    internal static string GetExtensionsUrlType()
    {
        if (ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.vendor.example/upack/Extensions", StringComparison.OrdinalIgnoreCase))
            return "Vendor's Production Feed";

        if (ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.vendor.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
            return "Vendor's Prerelease Feed";

        return "Custom Feed";
    }

    /// <summary>
    /// Row model that combines a feed entry and an installed extension; either may be null, and the
    /// installed values take priority for name and icon.
    /// </summary>
    private sealed class ExtensionJsonData
    {
        public ExtensionJsonData(PrivobexDenExtension available, PrivobexExtension installed)
        {
            this.name = installed?.DisplayName ?? available?.Title ?? "(unknown)";
            // Falls back to the display name with spaces removed, so "Privobex Core" becomes
            // "PrivobexCore" when there is no feed entry.
            this.denName = available?.Name ?? installed?.DisplayName?.Replace(" ", "");
            this.icon = installed?.IconUrl ?? available?.IconUrl;
            this.latestVersion = available?.Version.ToString();
            this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions.FirstOrDefault()?.Message);
            // Installed version and update flag are set only when the extension's assembly is
            // present; otherwise they stay null and false.
            if (installed != null)
            {
                if (installed.Assembly != null)
                {
                    this.installedVersion = installed.Version.ToString();
                    if (available != null)
                        this.updateAvailable = available.Version > new Privobex.UPack.UniversalPackageVersion(installed.Version.Major, installed.Version.Minor, Math.Max(installed.Version.Build, 0));
                }
                // When LoadResult is null, loaded stays false and the version cell is shown in
                // error style.
                if (installed.LoadResult != null)
                    this.loaded = installed.LoadResult.Loaded;
            }
        }

        public string name { get; set; }
        public string denName { get; }
        public string icon { get; }
        public string installedVersion { get; }
        public string latestVersion { get; }
        public bool updateAvailable { get; }
        public bool loaded { get; }
        public string description { get; }
    }

    /// <summary>
    /// Switch arms are tested in order, so an extension that did not load shows as an error even
    /// when an update is also available.
    /// </summary>
    private static object GetInstalledVersionHtml(ExtensionJsonData extension)
    {
        return extension switch
        {
            { loaded: false } => new InfoBlock(extension.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Error, Solid = false },
            { updateAvailable: true } => new InfoBlock(extension.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Warning, Solid = false },
            _ => new Span(extension.installedVersion ?? string.Empty)
        };
    }

    /// <summary>
    /// Extension names are compared case-insensitively with all spaces removed, so "Privobex Core"
    /// matches "PrivobexCore". The feed's titles and the installed names are matched through this
    /// comparer.
    /// </summary>
    private sealed class ExtensionNameComparer : IEqualityComparer<string?>
    {
        /// <summary>
        /// Shared stateless instance used for all name-keyed dictionaries and sets on this page.
        /// </summary>
        public static IEqualityComparer<string?> IgnoreSpaces = new ExtensionNameComparer();

        /// <summary>
        /// Two nulls compare equal because both sides become null before the comparison.
        /// </summary>
        public bool Equals(string? x, string? y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));
        /// <summary>
        /// Hashes the same space-stripped, case-insensitive form that Equals compares, so names
        /// that Equals treats as the same always share a hash code.
        /// </summary>
        public int GetHashCode([DisallowNull] string? obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Replace(" ", ""));
    }
}
