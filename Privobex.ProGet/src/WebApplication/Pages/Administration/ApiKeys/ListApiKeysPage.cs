/*
 * Renders an administration page that lists API keys in a sortable table, optionally filtered by
 * key type, below a box that grades how securely API access is configured. AddMainContent loads
 * feed groups, keys and key tasks once, filters the keys in memory and gives the table a callback
 * that sorts and renders that list on each request. The same ddlKeyType instance is filled in
 * AddMainContent and reused by the head-content filter and by CreateBannerSections. The static
 * cell helpers turn each key into type, permission, expiration and last-used cells, and several of
 * them hide or simplify details outside Enterprise edition.
 */
using Privobex.Data;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[PageTitle(PageTitle), CanonicalUrl("/administration/api-keys"), SecuredTaskRequired(ProGetSecuredTask.ManageApiKeys)]
internal sealed class ListApiKeysPage : SecurityPageBase
{
    public const string PageTitle = "API Keys";

    /// <summary>
    /// Matched against ApiKeyType names with Enum.TryParse, so a null or unparseable value turns
    /// filtering off and does not raise an error.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? KeyType { get; set; }

    /// <summary>
    /// Shared by the head-content filter and the banner section; its items are only added in
    /// AddMainContent.
    /// </summary>
    private readonly Select ddlKeyType = new Select();

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListApiKeysPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        // Loaded once per page so PermissionsCell can resolve a single feed-group name without
        // querying for each row.
        var feedGroups = DB.FeedGroups_GetGroups();

        var (allKeys, allKeyTasks) = DB.ApiKeys_GetApiKeys();

        // Keeps every key when KeyType is missing or does not parse; otherwise it keeps only keys
        // whose parsed ApiKey has that type. Keys with a null ApiKey are dropped under an active
        // filter. For example, "Feed" keeps only Feed keys, while an unknown word keeps all keys.
        allKeys = [.. allKeys.Where(k => this.KeyType == null || !Enum.TryParse<ApiKeyType>(this.KeyType, out var et) || k.ApiKey?.ApiKeyType == et)];

        var keysTable = new AhTable(new AhTableHeaderRow(
            new AhTableHeaderCell("Name") { OrderByKey = "Name" },
            new AhTableHeaderCell("Type") { OrderByKey = "Type" },
            "Permissions",
            new AhTableHeaderCell("Expiration") { OrderByKey = "Expiry" },
            new AhTableHeaderCell("Last Used") { OrderByKey = "LastUsed" },
            new AhTableHeaderCell(" ") { Style = "width: 130px;" }))
        {
            AllowOrdering = true,
            EmptyRowMessage = "No API keys have been created."
        };

        // Sorts the already-filtered in-memory list, so changing the order never reloads from the
        // database; an unrecognised OrderBy keeps the list in the order it was loaded.
        keysTable.GetRowsAsync = (input, _) =>
        {
            // Null names sort by their "(id=N)" fallback text, a null ApiKey sorts as Other, and a
            // null LastUsed_Date sorts as DateTime.MinValue, so never-used keys come first in
            // ascending order.
            IEnumerable<Privobex.ProGet.Data.Tables.ApiKeys> sortedKeys = input.OrderBy switch
            {
                "Name" => input.Descending ? allKeys.OrderByDescending(k => k.ApiKey_Name ?? $"(id={k.ApiKey_Id})") : allKeys.OrderBy(k => k.ApiKey_Name ?? $"(id={k.ApiKey_Id})"),
                "Type" => input.Descending ? allKeys.OrderByDescending(k => k.ApiKey?.ApiKeyType ?? ApiKeyType.Other) : allKeys.OrderBy(k => k.ApiKey?.ApiKeyType ?? ApiKeyType.Other),
                "Expiry" => input.Descending ? allKeys.OrderByDescending(k => k.Expiration_Date) : allKeys.OrderBy(k => k.Expiration_Date),
                "LastUsed" => input.Descending ? allKeys.OrderByDescending(k => k.LastUsed_Date ?? DateTime.MinValue) : allKeys.OrderBy(k => k.LastUsed_Date ?? DateTime.MinValue),
                _ => allKeys
            };

            // Each row scans allKeyTasks for its own key id, so the cost grows with keys times
            // tasks.
            return sortedKeys.Select(k => new AhTableRow(
                    new Div(
                        new ModalHyperLink(EditApiKeyPage.BuildUrl(k.ApiKey_Id), k.ApiKey_Name.CoalesceString($"(id={k.ApiKey_Id})")),
                        new P(k.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                    ),
                    k.ApiKey is { } apiKey ? ApiKeyTypeCell(apiKey) : (object)"unknown",
                    PermissionsCell(k, [.. allKeyTasks.Where(kt => kt.ApiKey_Id == k.ApiKey_Id)], feedGroups),
                    ExpirationCell(k),
                    LastUsedCell(k),
                    new ActionButtonContainer(
                        new Span(
                            new A(EditApiKeyPage.BuildUrl(k.ApiKey_Id), "edit").ToModalLink(),
                            new LiteralHtml("&nbsp;| ")
                        ),
                        new Span(
                            new A(RotateApiKeyPage.BuildUrl(k.ApiKey_Id), "rotate").ToModalLink(),
                            new LiteralHtml("&nbsp;| ")
                        )
                        {
                            // Rotate is offered only in Enterprise edition, and then only when
                            // custom keys are off, hashed storage is on, or the key's bytes are
                            // stored. For example, with custom keys on, hashing off and
                            // ApiKey_Bytes null, the link is hidden.
                            Visible = LicensingInformation.IsEnterpriseEdition && (!ProGetConfig.Api.CustomKeys || ProGetConfig.Api.UseHashedStorage || k.ApiKey_Bytes != null)
                        },
                        new Span(
                            new A(DeleteApiKeyPage.BuildUrl(k.ApiKey_Id), "delete").ToModalLink(),
                            new LiteralHtml("&nbsp;| ")
                        ),
                        new Span(
                            new A(ApiKeyLogsPage.BuildUrl(k.ApiKey_Id), "logs")
                        )
                    )
                )).ToAsyncEnumerable();
        };

        // Builds the security summary box. Hashing, pseudo-keys, expiry and custom keys count as
        // set only in Enterprise edition, so other editions show hashing disabled, pseudo-keys
        // disabled, non-expiring keys permitted and generated keys required, whatever the config
        // says.
        InfoBox getClOwnInfo()
        {
            var isEnterprise = LicensingInformation.IsEnterpriseEdition;
            var ul = new Ul()
            {
                isEnterprise && ProGetConfig.Api.UseHashedStorage
                    ? new Li(new B("✔ Cryptographic hashing enabled"), ", which means keys are stored as hashes instead of plain text to enhance protection against unauthorized access")
                    : new Li(new B("⚠ Cryptographic hashing disabled"), ", which means keys are stored as plain text instead of hashes, which increases the unauthorized access vectors"),
                ProGetConfig.Api.PersonalKeysEnabled
                    ? new Li(new B("✔ Personal API Keys are enabled"), ", which means end-users can rely on secure, key-based means of access")
                    : new Li(new B("⚠ Personal API Keys are disabled"), ", which means end-users will rely on anonymous access, shared credentials, or other insecure means of access"),
                isEnterprise && ProGetConfig.Api.PseudoKeysEnabled
                    ? new Li(new B("⚠ Pseudo-keys are permitted"), ", which allows for ", new Element("code", "«username»:«password»"), " authentication that leads to passwords being insecurely stored in scripts")
                    : new Li(new B("✔ Pseudo-keys are disabled"), ", which blocks ", new Element("code", "«username»:«password»"), " authentication from being leaked in scripts"),
                isEnterprise && ProGetConfig.Api.RequireExpiringKeys
                    ? new Li(new B("✔ Non-expiring keys are disabled"), ", which decreases the window of opportunity for unauthorized access and exploitation")
                    : new Li(new B("⚠ Non-expiring keys are permitted"), ", which increases the window of opportunity for unauthorized access and exploitation"),
                isEnterprise && ProGetConfig.Api.CustomKeys
                    ? new Li(new B("⚠ Custom (Insecure) API Keys are enabled"), ", which means end-users can enter any text they'd like as an API key")
                    : new Li(new B("✔ Secure (Generated) API Keys are required"), ", which means end-users will receive a secure, ProGet-generated key")
            };

            // All six conditions must hold for the success box; any single one failing, including
            // a non-Enterprise edition, produces the warning box.
            var fullyConfigSecure = isEnterprise
                && ProGetConfig.Api.UseHashedStorage
                && !ProGetConfig.Api.PseudoKeysEnabled
                && ProGetConfig.Api.RequireExpiringKeys
                && ProGetConfig.Api.PersonalKeysEnabled
                && !ProGetConfig.Api.CustomKeys;

            var ib = fullyConfigSecure
                ? InfoBox.Success(new H2("Your API Access Configuration is Fully Secured"), new P("Although ProGet allows for less-than-ideal configuration for API key security, you've enabled recommended security measures."))
                : InfoBox.Warning(new H2("Your API Access Configuration is not Fully Secure"), new P("ProGet allows for less-than-ideal configuration for API key security to help provide a balance of security and flexibility."));

            ib.Controls.Add(
                ul,
                new ActionButtonContainer(
                    new ButtonLink(ConfigureAPIAccessPage.BuildUrl(), "Configure API Access").ToModalLink()
                )
            );

            return ib;
        }

        // The "Other" option appears only if the filtered list holds an Other key or a key with no
        // parsed ApiKey. Because allKeys is already filtered, choosing "Feed" hides "Other".
        ddlKeyType.Items.AddRange(
        [
            new("any", ""),
            new("System", "System"),
            new("Feed", "Feed"),
            new("Personal", "Personal"),
            new("Other", "Other") { Visible = allKeys.Any(k => (k.ApiKey?.ApiKeyType ?? ApiKeyType.Other) == ApiKeyType.Other) }
        ]);

        // Binds the dropdown to the "KeyType" name, which matches the KeyType query-string
        // property, so a chosen option round-trips through the URL.
        this.HeadContent.Add(
            new SimpleFilter(keysTable)
            {
                { "KeyType", this.ddlKeyType }
            }
        );

        mainContent.Add(
            getClOwnInfo(),
            new TitledContainer(
                new TitledContainerHeading(PageTitle, new A(EditApiKeyPage.BuildUrl(), "create api key").ToModalLink(true)),
                keysTable
            )
        );
    }

    /// <summary>
    /// Shows the same dropdown instance already filled in AddMainContent.
    /// </summary>
    protected override BannerSection[] CreateBannerSections(ContentContainer mainContent)
    {
        return [
            new("Type:", this.ddlKeyType)
        ];
    }

    protected override MultiButtonLink GetTopRightMultiButtonLink() => new MultiButtonLink([
        new A(ApiKeyLogsPage.BuildUrl(), "View API Access Logs"), new A(EditApiKeyPage.BuildUrl(), "Create API Key").ToModalLink(true)
    ]);

    protected override void AddSideBySideResources()
    {
        IncludeClientResource(
            new StylesheetResource("/pages/administration/apikeys/listapikeyspage.cs.css")
        );
    }

    /// <summary>
    /// A null key is treated as Other, and Other or any unlisted type shows as "Other (legacy)".
    /// </summary>
    internal static AhTableCell ApiKeyTypeCell(ProGet.ApiKeys.ApiKey key)
    {
        var keyType = key?.ApiKeyType ?? ApiKeyType.Other;
        return keyType switch
        {
            ApiKeyType.System => new("System"),
            ApiKeyType.Feed => new("Feed"),
            ApiKeyType.Personal => new("Personal"),
            _ => new(new InfoBlock("Other (legacy)") { BlockType = InfoBlockType.None, Solid = false })
        };
    }

    /// <summary>
    /// Checks run in a fixed order: an invalid configuration reports its error first; then system,
    /// feed and personal options are matched by type; and only keys matching none of these fall
    /// back to the legacy Allow flags.
    /// </summary>
    internal static AhTableCell PermissionsCell(Privobex.ProGet.Data.Tables.ApiKeys keyInfo, IList<ApiKeyTasks> keyTasks, IList<FeedGroups> feedGroups)
    {
        if (!keyInfo.ApiKey_Configuration.IsValid)
            return new(InfoBlock.Error(keyInfo.ApiKey_Configuration.ErrorMessage));

        var key = new ProGetApiKey(keyInfo, keyTasks);

        if (key.Options is SystemApiKeyOptions system)
        {
            // Full control is reported before the blocked check, so it wins even if the individual
            // API flags are all off.
            if (system.AllowFullControl)
                return new(new InfoBlock("Full Control") { BlockType = InfoBlockType.None, Solid = false, Title = "This provides unrestricted access" });

            // A system key counts as blocked only when the feeds API, the SBOM API and SBOM upload
            // are all disallowed.
            if (!system.AllowFeedsApi && !system.AllowSbomApi && !system.AllowSbomUpload)
                return new(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });

            return new(PermissionsDescription(key.Key));
        }

        // Joins the enabled feed permissions and appends the scope. For example, DownloadAndView
        // and Promote with one feed id give "View/Download, Promote (in feed <name>)". Feed ids
        // take precedence over feed-group ids, and a name that cannot be found leaves an empty
        // name in the text.
        if (key.Options is FeedApiKeyOptions feedOptions)
        {
            var descriptionList = new List<string>();
            if (feedOptions.DownloadAndView) descriptionList.Add("View/Download");
            if (feedOptions.Add) descriptionList.Add("Add/Repackage");
            if (feedOptions.Promote) descriptionList.Add("Promote");
            if (feedOptions.OverwriteAndDelete) descriptionList.Add("Overwrite/Delete");

            var desc = string.Join(", ", descriptionList);
            if (feedOptions.FeedIds?.Length > 0)
                desc += feedOptions.FeedIds.Length > 1 ? " (in multiple feeds)" : " (in feed " + FeedCache.GetFeed(feedOptions.FeedIds[0])?.Feed_Name + ")";
            else if (feedOptions.FeedGroupIds?.Length > 0)
                desc += feedOptions.FeedGroupIds.Length > 1 ? " (in multiple feed groups)" : " (in feed group " + feedGroups.FirstOrDefault(f => f.FeedGroup_Id == feedOptions.FeedGroupIds[0])?.FeedGroup_Name + ")";

            return new(desc);
        }

        if (key.Options is PersonalApiKeyOptions personalOptions)
        {
            return new("impersonate user " + personalOptions.ImpersonateUser);
        }

        // Legacy keys with both the native and feed management APIs enabled are shown as
        // unrestricted without listing the other flags.
        if (key.Key is { AllowNativeApi: true, AllowFeedManagementApi: true })
            return new(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.None, Solid = false });

        // Blocked only when all four of these legacy flags are off; other flags such as
        // AllowFeedsApi are not consulted here.
        if (key.Key is { AllowNativeApi: false, AllowFeedManagementApi: false, AllowPackagePromotionApi: false, AllowRepackagingApi: false })
            return new(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });

        return new(PermissionsDescription(key.Key));
    }

    /// <summary>
    /// Native API access replaces the whole list with a single full-control entry. Otherwise each
    /// enabled flag adds one item, and feed use appears when either UseApiKeyTasks or AllowFeedsApi
    /// is set. A non-empty ImpersonateUser is appended in parentheses, even to an empty list.
    /// </summary>
    internal static string PermissionsDescription(ProGet.ApiKeys.ApiKey apiKey)
    {
        var items = new List<string>(10);
        if (apiKey.AllowNativeApi)
        {
            items.Add("Full Control (Including Native API)");
        }
        else
        {
            if (apiKey.AllowPackagePromotionApi) items.Add("Package Promotion API");
            if (apiKey.AllowFeedManagementApi) items.Add("Feed Management API");
            if (apiKey.UseApiKeyTasks || apiKey.AllowFeedsApi) items.Add("Use/Manage Feeds");
            if (apiKey.AllowRepackagingApi) items.Add("Repackaging API");

            if (apiKey.AllowSbomApi) items.Add("Project/Release API");
            if (apiKey.AllowSbomUpload) items.Add("Upload SBOM");
        }

        var description = string.Join(", ", items);

        if (!string.IsNullOrEmpty(apiKey.ImpersonateUser))
            description += " (impersonate user " + apiKey.ImpersonateUser + ")";

        return description;
    }

    /// <summary>
    /// A disabled key shows "disabled" regardless of edition or date. Non-Enterprise editions never
    /// show a date. In Enterprise, a past date is an error and a date within 14 days is a warning:
    /// on the 1st, an expiry on the 10th warns and one on the 20th returns plain text.
    /// </summary>
    internal static object ExpirationCell(Privobex.ProGet.Data.Tables.ApiKeys key)
    {
        InfoBlock infoCell;
        if (key.Disabled_Indicator == true)
        {
            infoCell = InfoBlock.Error("disabled");
        }
        else if (!LicensingInformation.IsEnterpriseEdition)
        {
            infoCell = InfoBlock.Info(new I("expiry not set"));
        }
        else if (key.Expiration_Date != null)
        {
            if (key.Expiration_Date.Value <= DateTime.UtcNow)
                infoCell = InfoBlock.Error(key.Expiration_Date.Value.ToShortDateString());
            else if (key.Expiration_Date.Value <= DateTime.UtcNow.AddDays(14))
                infoCell = InfoBlock.Warning(key.Expiration_Date.Value.ToShortDateString());
            else
                return key.Expiration_Date.Value.ToShortDateString();
        }
        else
        {
            // Returns plain italic text instead of an InfoBlock, so the styling below is skipped.
            return new I("expiry not set");
        }

        // Applies to every InfoBlock branch above; the plain-text branches return early and never
        // reach this line.
        infoCell.Solid = false;
        return infoCell;
    }

    /// <summary>
    /// Outside Enterprise edition the date is hidden entirely. A null date shows "Unused", and a
    /// date at least 30 days before now (compared with UtcNow) shows as a warning; more recent
    /// dates are returned as plain text.
    /// </summary>
    internal static object LastUsedCell(Privobex.ProGet.Data.Tables.ApiKeys key)
    {
        if (!LicensingInformation.IsEnterpriseEdition)
            return new InfoBlock(InfoBlockType.None, "Hidden") { Title = "This is hidden in ProGet Free and ProGet Basic editions", Solid = false };

        if (key.LastUsed_Date == null)
            return new InfoBlock(InfoBlockType.Warning, "Unused") { Title = "Unused", Solid = false };

        if (key.LastUsed_Date.Value <= DateTime.UtcNow.AddDays(-30))
            return new InfoBlock(InfoBlockType.Warning, key.LastUsed_Date.Value.ToShortDateString()) { Title = "More than 30 days ago", Solid = false };

        return key.LastUsed_Date.Value.ToShortDateString();
    }
}
