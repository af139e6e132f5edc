/*
 * Renders the administration page that lists every API key, with an optional filter by key type
 * and a sortable table. AddMainContent loads all keys and their task rows, filters them by the
 * KeyType query argument, and builds a table whose GetRows callback sorts the filtered list and
 * turns each key into a row. The row's cells come from the static Create*Cell helpers.
 * CreateKeyTaskCell delegates to CreateKeyTaskStatements for system and legacy keys. Above the
 * table, an info box summarizes the API security settings, and it reports several of them as off
 * unless the license is Enterprise Edition. The ddlKeyType dropdown is filled during
 * AddMainContent and is shared by the table filter and the banner section.
 */
using Privobex.Data;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PgLib = Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

using Privobex.ProGet.Data.Tables;

[CanonicalUrl("/administration/api-keys")]
[PageTitle(PageTitle)]
[SecuredTaskRequired(ProGetSecuredTask.AdminApiKeys)]
internal sealed class ListApiKeysPage : Security.SecurityPageBase
{
    /// <summary>
    /// Used both by the PageTitle attribute and as the heading of the table container.
    /// </summary>
    public const string PageTitle = "API Keys";

    /// <summary>
    /// One dropdown instance is placed in both the table filter and the banner, so both show the
    /// same options.
    /// </summary>
    private readonly Select ddlKeyType = new();

    /// <summary>
    /// Holds an ApiKeyType name such as "Feed". Null, empty or unparsable values leave the list
    /// unfiltered.
    /// </summary>
    [QueryStringArgument(isOptional: true)]
    public string? KeyType { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListApiKeysPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        // Builds the security summary box. Each bullet shows a check or a warning depending on one
        // configuration flag.
        InfoBox getClOwnInfo()
        {
            // Hashing, pseudo-keys, expiring keys and custom keys only count as enabled on
            // Enterprise Edition. On other editions those bullets show their non-EE state whatever
            // the configuration says.
            var isEe = LicensingInformation.IsEnterpriseEdition;

            var ul = new Ul();
            ul.Controls.Add(
                isEe && ProGetConfig.Api.UseHashedStorage
                ? new Li(new B("✔ Cryptographic hashing enabled"), ", which means keys are stored as hashes instead of plain text to enhance protection against unauthorized access")
                : new Li(new B("⚠ Cryptographic hashing disabled"), ", which means keys are stored as plain text instead of hashes, which increases the unauthorized access vectors")
            );
            // Unlike the other bullets, this one reads the configuration flag alone, without the
            // edition check.
            ul.Controls.Add(
                ProGetConfig.Api.PersonalKeysEnabled
                ? new Li(new B("✔ Personal API Keys are enabled"), ", which means end-users can rely on secure, key-based means of access")
                : new Li(new B("⚠ Personal API Keys are disabled"), ", which means end-users will rely on anonymous access, shared credentials, or other insecure means of access")
            );
            ul.Controls.Add(
                isEe && ProGetConfig.Api.PseudoKeysEnabled
                ? new Li(new B("⚠ Pseudo-keys are permitted"), ", which allows for ", new Element("code", "«username»:«password»"), " authentication that leads to passwords being insecurely stored in scripts")
                : new Li(new B("✔ Pseudo-keys are disabled"), ", which blocks ", new Element("code", "«username»:«password»"), " authentication from being leaked in scripts")
            );
            ul.Controls.Add(
                isEe && ProGetConfig.Api.RequireExpiringKeys
                ? new Li(new B("✔ Non-expiring keys are disabled"), ", which decreases the window of opportunity for unauthorized access and exploitation")
                : new Li(new B("⚠ Non-expiring keys are permitted"), ", which increases the window of opportunity for unauthorized access and exploitation")
            );
            ul.Controls.Add(
                isEe && ProGetConfig.Api.CustomKeys
                ? new Li(new B("⚠ Custom (Insecure) API Keys are enabled"), ", which means end-users can enter any text they'd like as an API key")
                : new Li(new B("✔ Secure (Generated) API Keys are required"), ", which means end-users will receive a secure, ProGet-generated key")
            );

            // The success box appears only when every bullet is in its checked state. A single
            // warning bullet switches the whole box to the warning variant.
            var allRecommendedEnabled = isEe && ProGetConfig.Api.UseHashedStorage && !ProGetConfig.Api.PseudoKeysEnabled
                && ProGetConfig.Api.RequireExpiringKeys && ProGetConfig.Api.PersonalKeysEnabled && !ProGetConfig.Api.CustomKeys;

            var infoBox = allRecommendedEnabled
                ? InfoBox.Success(
                    new H2("Your API Access Configuration is Fully Secured"),
                    new P("Although ProGet allows for less-than-ideal configuration for API key security, you've enabled recommended security measures.")
                )
                : InfoBox.Warning(
                    new H2("Your API Access Configuration is not Fully Secure"),
                    new P("ProGet allows for less-than-ideal configuration for API key security to help provide a balance of security and flexibility.")
                );
            infoBox.Controls.Add(
                ul,
                new ActionButtonContainer(new ButtonLink(ConfigureAPIAccessPage.BuildUrl(), "Configure API Access").ToModalLink<ButtonLink>())
            );
            return infoBox;
        }

        var feedGroups = PgLib.FeedGroups_GetGroups();
        var (allKeys, allKeyTasks) = PgLib.ApiKeys_GetApiKeys();
        // When KeyType parses, keys whose ApiKey is null are dropped, because a null type never
        // equals the parsed value. The "any" option sends an empty string, which fails to parse,
        // so every key is kept.
        allKeys = allKeys.Where(k => this.KeyType == null || !Enum.TryParse<ApiKeyType>(this.KeyType, out var t) || k.ApiKey?.ApiKeyType == t).ToList();

        // The OrderByKey values are the strings GetRows compares against. The Permissions column
        // has none, so it cannot be sorted.
        var table = new AhTable(new AhTableHeaderRow(new AhTableHeaderCell("Name") { OrderByKey = "Name" }, new AhTableHeaderCell("Type") { OrderByKey = "Type" }, "Permissions", new AhTableHeaderCell("Expiration") { OrderByKey = "Expiry" }, new AhTableHeaderCell("Last Used") { OrderByKey = "LastUsed" }, new AhTableHeaderCell(" ") { Style = "width: 130px;" }))
        {
            AllowOrdering = true,
            EmptyRowMessage = "No API keys have been created.",
            GetRows = input =>
            {
                // Every branch below assigns a value, so the null-forgiving initial value is never
                // returned.
                IEnumerable<ApiKeys> apiKeys = null!;
                // Unnamed keys sort by their "(id=N)" placeholder, the same text shown in the Name
                // cell.
                if (input.orderBy == "Name")
                    apiKeys = input.desc ? allKeys.OrderByDescending(k => k.ApiKey_Name ?? $"(id={k.ApiKey_Id})") : allKeys.OrderBy(k => k.ApiKey_Name ?? $"(id={k.ApiKey_Id})");
                else if (input.orderBy == "Type")
                    apiKeys = input.desc ? allKeys.OrderByDescending(k => k.ApiKey?.ApiKeyType ?? ApiKeyType.Other) : allKeys.OrderBy(k => k.ApiKey?.ApiKeyType ?? ApiKeyType.Other);
                else if (input.orderBy == "Expiry")
                    apiKeys = input.desc ? allKeys.OrderByDescending(k => k.Expiration_Date) : allKeys.OrderBy(k => k.Expiration_Date);
                else if (input.orderBy == "LastUsed")
                    apiKeys = input.desc ? allKeys.OrderByDescending(k => k.LastUsed_Date ?? DateTime.MinValue) : allKeys.OrderBy(k => k.LastUsed_Date ?? DateTime.MinValue);
                else
                    apiKeys = allKeys;

                // The rows are built synchronously and wrapped in a completed task. Each row
                // receives only the task records whose ApiKey_Id matches its key.
                return Task.FromResult(apiKeys.Select(k => new AhTableRow(
                    new Div(new ModalHyperLink(EditApiKeyPage.BuildUrl(k.ApiKey_Id), AH.CoalesceString(k.ApiKey_Name, $"(id={k.ApiKey_Id})")), new P(k.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }),
                    CreateKeyTypeCell(k.ApiKey),
                    CreateKeyTaskCell(k, allKeyTasks.Where(kt => kt.ApiKey_Id == k.ApiKey_Id).ToList(), feedGroups),
                    CreateExpirationCell(k),
                    CreateLastUsedCell(k),
                    new ActionButtonContainer(new ModalHyperLink(EditApiKeyPage.BuildUrl(k.ApiKey_Id), "edit"), " | ", new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.ApiKey_Id), "delete"), " | ", new A(ApiKeyLogsPage.BuildUrl(k.ApiKey_Id), "logs"))
                )));
            }
        };

        // The option values are enum names, so they round-trip through the Enum.TryParse filter
        // above.
        this.ddlKeyType.Items.AddRange(
        [
            new Option("any", ""),
            new Option("System", nameof(ApiKeyType.System)),
            new Option("Feed", nameof(ApiKeyType.Feed)),
            new Option("Personal", nameof(ApiKeyType.Personal)),
            new Option("Other", nameof(ApiKeyType.Other)) { Visible = allKeys.Any(k => k.ApiKey?.ApiKeyType == ApiKeyType.Other ) }
        ]);

        // Registers the dropdown under the KeyType argument name for the table's filter.
        HeadContent.Add(new SimpleFilter(table) { {nameof(this.KeyType), this.ddlKeyType} });

        // The security summary is added before the table so it appears above it.
        mainContent.Add(getClOwnInfo());

        mainContent.Add(
            new TitledContainer(new TitledContainerHeading(PageTitle, new A(EditApiKeyPage.BuildUrl(), "create api key").ToModalLink<A>()), table)
        );
    }

    /// <summary>
    /// Puts the same dropdown used by the filter into the banner, labelled "Type:".
    /// </summary>
    protected override BannerSection[] CreateBannerSections(ContentContainer mainContent) => [ new ("Type:", this.ddlKeyType) ];
    protected override Controls._ToPrivobexLib.MultiButtonLink GetTopRightMultiButtonLink()
    {
        return new(
            new A(ApiKeyLogsPage.BuildUrl(), "View API Access Logs"),
            new A(EditApiKeyPage.BuildUrl(), "Create API Key").ToModalLink<A>()
        );
    }

    /// <summary>
    /// A null key or any unlisted enum value is shown as a non-solid "Other (legacy)" warning.
    /// </summary>
    private static AhTableCell CreateKeyTypeCell(ApiKey? key)
    {
        return (key?.ApiKeyType ?? ApiKeyType.Other) switch
        {
            ApiKeyType.System => new AhTableCell("System"),
            ApiKeyType.Feed => new AhTableCell("Feed"),
            ApiKeyType.Personal => new AhTableCell("Personal"),
            _ => new AhTableCell(new InfoBlock("Other (legacy)") { BlockType = InfoBlockType.Warning, Solid = false })
        };
    }

    /// <summary>
    /// Summarizes a key's permissions. It checks system options first, then feed options, then
    /// personal options, and anything else falls through to legacy flag checks.
    /// </summary>
    private static AhTableCell CreateKeyTaskCell(ApiKeys keyInfo, IList<ApiKeyTasks> keyTasks, IList<FeedGroups> feedGroups)
    {
        // An invalid configuration is reported with its error message before any ProGetApiKey is
        // built from it.
        if(!keyInfo.ApiKey_Configuration.IsValid)
            return new(InfoBlock.Error(keyInfo.ApiKey_Configuration.ErrorMessage));

        var key = new ProGetApiKey(keyInfo, keyTasks);

        if (key.Options is SystemApiKeyOptions systemKeyOptions)
        {
            // Full control is checked first, so the other system flags are not shown when it is
            // set.
            if (systemKeyOptions.AllowFullControl)
            {
                return new AhTableCell(
                    new InfoBlock("Full Control")
                    {
                        BlockType = InfoBlockType.Warning,
                        Solid = false,
                        Title = "This provides unrestricted access"
                    }
                );
            }
            else if (!systemKeyOptions.AllowFeedsApi && !systemKeyOptions.AllowSbomApi && !systemKeyOptions.AllowSbomUpload)
            {
                return new AhTableCell(
                    new InfoBlock("Key blocked from all access")
                    {
                        BlockType = InfoBlockType.Error,
                        Solid = false
                    }
                );
            }
            else
            {
                return new AhTableCell(CreateKeyTaskStatements(key.Key));
            }
        }

        var options = key.Options;
        if (options is FeedApiKeyOptions feedOptions)
        {
            // Collects one label per granted feed permission, in a fixed order. For example,
            // DownloadAndView plus Promote gives "View/Download, Promote".
            var statements = new List<string>();

            if (feedOptions.DownloadAndView)
                statements.Add("View/Download");
            if (feedOptions.Add)
                statements.Add("Add/Repackage");
            if (feedOptions.Promote)
                statements.Add("Promote");
            if (feedOptions.OverwriteAndDelete)
                statements.Add("Overwrite/Delete");

            var str = string.Join(", ", statements);
            // A feed ID takes precedence over a feed group ID. If the feed or group is not found,
            // the name is null and the suffix reads "(in feed )". With no permissions set, the
            // text is just the suffix or empty.
            if (feedOptions.FeedId != null)
                str += " (in feed " + FeedCache.GetFeed((FeedId)feedOptions.FeedId.Value)?.Feed_Name + ")";
            else if (feedOptions.FeedGroupId != null)
                str += " (in feed group " + feedGroups.FirstOrDefault(f => f.FeedGroup_Id == feedOptions.FeedGroupId)?.FeedGroup_Name + ")";
            return new AhTableCell(str);
        }
        else
        {
            if (options is PersonalApiKeyOptions personalOptions)
            {
                // For personal keys, only the impersonated user is listed, not individual
                // permissions.
                return new AhTableCell("impersonate user " + personalOptions.ImpersonateUser);
            }
            else
            {
                // AllowNativeApi is read through a cast to the Privobex.Web.Handlers.ApiKey type.
                // Native API plus feed management is summarized as unrestricted rather than
                // listed.
                if (((Privobex.Web.Handlers.ApiKey)key.Key).AllowNativeApi && key.Key.AllowFeedManagementApi)
                {
                    return new AhTableCell(
                        new InfoBlock("Unrestricted access")
                        {
                            BlockType = InfoBlockType.Warning,
                            Solid = false
                        }
                    );
                }
                else if (!((Privobex.Web.Handlers.ApiKey)key.Key).AllowNativeApi && !key.Key.AllowFeedManagementApi && !key.Key.AllowPackagePromotionApi && !key.Key.AllowRepackagingApi)
                {
                    return new AhTableCell(
                        new InfoBlock("Key blocked from all access")
                        {
                            BlockType = InfoBlockType.Error,
                            Solid = false
                        }
                    );
                }
                else
                {
                    return new AhTableCell(CreateKeyTaskStatements(key.Key));
                }
            }
        }
    }

    /// <summary>
    /// Builds a comma-separated list of granted API areas, followed by an impersonation note when a
    /// user is set.
    /// </summary>
    private static string CreateKeyTaskStatements(ApiKey apiKey)
    {
        var statements = new List<string>(10);

        // Native API access is reported as full control on its own, and the remaining flags are
        // not listed.
        if (((Privobex.Web.Handlers.ApiKey)apiKey).AllowNativeApi)
        {
            statements.Add("Full Control (Including Native API)");
        }
        else
        {
            if (apiKey.AllowPackagePromotionApi)
                statements.Add("Package Promotion API");

            if (apiKey.AllowFeedManagementApi)
                statements.Add("Feed Management API");

            // Either flag produces a single "Use/Manage Feeds" entry, never two.
            if (apiKey.UseApiKeyTasks || apiKey.AllowFeedsApi)
                statements.Add("Use/Manage Feeds");

            if (apiKey.AllowRepackagingApi)
                statements.Add("Repackaging API");

            if (apiKey.AllowSbomApi)
                statements.Add("Project/Release API");

            if (apiKey.AllowSbomUpload)
                statements.Add("Upload SBOM");
        }

        var str = string.Join(", ", statements);
        // The impersonation suffix is added even when the list is empty, in which case the text
        // starts with a space.
        if (!string.IsNullOrEmpty(((Privobex.Web.Handlers.ApiKey)apiKey).ImpersonateUser))
            str += " (impersonate user " + ((Privobex.Web.Handlers.ApiKey)apiKey).ImpersonateUser + ")";

        return str;
    }

    /// <summary>
    /// Returns either a plain date string or a control, which is why the return type is object.
    /// </summary>
    private static object CreateExpirationCell(ApiKeys key)
    {
        InfoBlock infoBlock;
        // On non-Enterprise editions, any stored expiration date is ignored and "expiry not set"
        // is always shown.
        if (!LicensingInformation.IsEnterpriseEdition)
        {
            //nag
            infoBlock = InfoBlock.Info(new I("expiry not set"));
        }
        else
        {
            // Dates are compared against UtcNow. With a 14-day window, a key expiring in 10 days
            // gets a warning block, one expiring in 20 days shows as a plain date, and a past date
            // gets an error block.
            const double WarnDays = 14;
            if (key.Expiration_Date != null)
            {
                if (key.Expiration_Date <= DateTime.UtcNow)
                    infoBlock = InfoBlock.Error(key.Expiration_Date.Value.ToShortDateString()); //expired
                else if (key.Expiration_Date <= DateTime.UtcNow.AddDays(WarnDays))
                    infoBlock = InfoBlock.Warning(key.Expiration_Date.Value.ToShortDateString()); //close to expired
                else
                    return key.Expiration_Date.Value.ToShortDateString(); //fine
            }
            else
            {
                // A missing expiry on Enterprise Edition is plain italic text, with no block
                // around it.
                return new I("expiry not set");
            }
        }

        // Only the error and warning blocks, and the non-EE block, reach this point, and all of
        // them are made non-solid.
        infoBlock.Solid = false;
        return infoBlock;
    }
    /// <summary>
    /// Shows when a key was last used. The value is hidden outside Enterprise Edition, and dates
    /// older than 30 days are flagged.
    /// </summary>
    private static object CreateLastUsedCell(ApiKeys key)
    {
        if (!LicensingInformation.IsEnterpriseEdition)
        {
            return new InfoBlock(InfoBlockType.Warning, "Hidden")
            {
                Title = "This is hidden in ProGet Free and ProGet Basic editions",
                Solid = false
            };
        }

        // A key last used 45 days ago falls on or before UtcNow minus 30 days, so it gets an info
        // block. One used 5 days ago shows as a plain date.
        const double WarnDays = 30;
        if (key.LastUsed_Date == null)
        {
            return new InfoBlock(InfoBlockType.Info, "Unused")
            {
                Title = "Unused",
                Solid = false
            };
        }
        else if (key.LastUsed_Date <= DateTime.UtcNow.AddDays(-WarnDays))
        {
            return new InfoBlock(InfoBlockType.Info, key.LastUsed_Date.Value.ToShortDateString())
            {
                Title = "More than 30 days ago",
                Solid = false
            };
        }
        else
        {
            // Dates are formatted with ToShortDateString, so the text follows the current culture.
            return key.LastUsed_Date.Value.ToShortDateString();
        }
    }
}
