/*
 * Renders the administration list of API keys as a table that can be narrowed by an optional
 * KeyType query-string value. Each row has edit, delete and logs links. AddMainContent loads every
 * key and filters it. It then builds each row through GetApiKeyType and GetDescription and fills
 * the ddlKeyType drop-down. CreateBannerSections returns that same drop-down instance for the
 * banner. Permission text for Feed keys comes from a second database lookup per key, while the
 * other key types are described from the key's own flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[PageTitle(PageTitle)]
[CanonicalUrl("/administration/api-keys61")]
[SecuredTaskRequired(ProGetSecuredTask.ApiManagement)]
internal sealed class ListApiKeysPage61 : SecurityPageBase61
{
    public const string PageTitle = "API Keys";
    /// <summary>
    /// Kept as a field because AddMainContent adds its options and CreateBannerSections places it,
    /// and both must use the same instance.
    /// </summary>
    private readonly Select ddlKeyType = new();

    /// <summary>
    /// Optional. If the value is absent, or Enum.TryParse cannot turn it into an ApiKeyType, the
    /// list is left unfiltered.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? KeyType { get; set; }

    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ListApiKeysPage61>();
    }

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        var keys = ApiKeys_GetApiKeys()
            .Where(
                k =>
                {
                    // The value is parsed once per key inside the predicate. For example,
                    // KeyType=Feed keeps only keys whose ApiKey is non-null and typed Feed. A key
                    // with a null ApiKey is dropped, because null never equals a parsed type.
                    if (KeyType != null && Enum.TryParse<ApiKeyType>(KeyType, out var keyType))
                        return k.ApiKey?.ApiKeyType == keyType;
                    return true;
                }
            )
            .ToList();

        // Each key becomes one row: a name link into the edit modal with the description beneath,
        // then the type cell, the permissions cell and the action links. Every Feed-type row
        // triggers a separate database lookup in GetDescription.
        var table = new AhTable(
            new AhTableHeaderRow(
                "Name",
                "Type",
                "Permissions",
                new AhTableHeaderCell(" ") { Style = "width: 130px;" }
            ),
            keys.Select(
                    k => new AhTableRow(
                        new Div(
                            new ModalHyperLink(EditApiKeyPage.BuildUrl(k.ApiKey_Id), AH.CoalesceString(k.ApiKey_Name, $"(id={k.ApiKey_Id})")),
                            new P(k.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                        ),
                        GetApiKeyType(k.ApiKey),
                        GetDescription(k),
                        new ActionButtonContainer(
                            new ModalHyperLink(EditApiKeyPage.BuildUrl(k.ApiKey_Id), "edit"),
                            " | ",
                            new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.ApiKey_Id), "delete"),
                            " | ",
                            new A(ApiKeyLogsPage.BuildUrl(k.ApiKey_Id), "logs")
                        )
                    )
                )
                .ToArray()
        );

        // The placeholder row is always added but is visible only when the filtered list is empty,
        // so a filter that matches nothing also shows this message.
        table.AddRow(
            new AhTableRow(new AhTableCell("No API keys have been created.") { ColumnSpan = 3 })
            {
                Visible = keys.Count == 0
            }
        );

        // Option values are enum member names, so a selection round-trips through KeyType's
        // Enum.TryParse. The "any" option carries no name, which does not parse, so every key is
        // shown. "Other" appears only when the already-filtered list contains an Unspecified key.
        ddlKeyType.Items.Add(
            new Option("any", ""),
            new Option("System", nameof(ApiKeyType.System)),
            new Option("Feed", nameof(ApiKeyType.Feed)),
            new Option("Personal", nameof(ApiKeyType.Personal)),
            new Option("Other", "Other") { Visible = keys.Any(k => k.ApiKey?.ApiKeyType == ApiKeyType.Unspecified) }
        );

        // Registered under the name KeyType, the same name as the query-string property, and tied
        // to the table it narrows.
        this.HeadContent.Add(
            new SimpleFilter(table)
            {
                { "KeyType", ddlKeyType }
            }
        );

        mainContent.Add(
            new TitledContainer(
                new TitledContainerHeading(PageTitle, new A(EditApiKeyPage.BuildUrl(), "create api key").ToModalLink(true)),
                table
            )
        );
    }

    /// <summary>
    /// Returns the same ddlKeyType instance whose options AddMainContent fills.
    /// </summary>
    protected override BannerSection[] CreateBannerSections(ContentContainer mainContent)
    {
        return [
            new BannerSection("Type:", ddlKeyType)
        ];
    }

    protected override MultiButtonLink GetTopRightMultiButtonLink()
    {
        var links = new[]
        {
            new A(ApiKeyLogsPage.BuildUrl(), "View API Access Logs"),
            new A(EditApiKeyPage.BuildUrl(), "Create API Key").ToModalLink(),
        };
        return new MultiButtonLink(links);
    }

    /// <summary>
    /// A null key falls back to Unspecified. That case, and any type other than the three named
    /// ones, renders as an "Other (legacy)" warning block.
    /// </summary>
    private AhTableCell GetApiKeyType(ApiKey? key)
    {
        switch (key?.ApiKeyType ?? ApiKeyType.Unspecified)
        {
            case ApiKeyType.System:
                return new AhTableCell("System");
            case ApiKeyType.Feed:
                return new AhTableCell("Feed");
            case ApiKeyType.Personal:
                return new AhTableCell("Personal");
            default:
                return new AhTableCell(new InfoBlock("Other (legacy)") { BlockType = InfoBlockType.Warning, Solid = false });
        }
    }

    private AhTableCell GetDescription(Privobex.ProGet.Data.Tables.ApiKeys key)
    {
        // Substitutes a fresh ApiKey when the row has none, so the flag checks below never
        // dereference null.
        var key2 = key.ApiKey ?? new ApiKey();

        // Used only for Feed keys. It loads the key again by id to read its task rows, maps fixed
        // task ids onto labels and joins them with commas and no spaces. For example, tasks 2 and
        // 28 in feed "main" give "View/Download,Promote (in feed main)".
        string getTasks()
        {
            var grants = new List<string>();
            var results = ApiKeys_GetApiKey(key.ApiKey_Id);
            // A missing key or a missing task list becomes an empty list, which yields an empty
            // label string.
            var tasks = results?.ApiKeyTasks_Extended ?? new List<ApiKeyTasks_Extended>();

            if (tasks.Any(kt => kt.Task_Id == 1 || kt.Task_Id == 2))
                grants.Add("View/Download");
            if (tasks.Any(kt => kt.Task_Id == 4))
                grants.Add("Add/Repackage");
            if (tasks.Any(kt => kt.Task_Id == 28))
                grants.Add("Promote");
            if (tasks.Any(kt => kt.Task_Id == 9 || kt.Task_Id == 3))
                grants.Add("Overwrite/Delete");

            var result = string.Join(",", grants);

            // Feed and feed-group names are read from the first task only. With no tasks, both are
            // null and nothing is appended.
            var feedName = tasks is not null ? tasks.Select(kt => kt.Feed_Name).FirstOrDefault() : null;
            var feedGroupName = tasks is not null ? tasks.Select(kt => kt.FeedGroup_Name).FirstOrDefault() : null;
            if (feedName is not null)
                result += $" (in feed {feedName})";
            if (feedGroupName is not null)
                result += $" (in feed group {feedGroupName})";

            return result;
        }

        // Adds a label for each enabled flag in a fixed order, and UseApiKeyTasks and
        // AllowFeedsApi share one label. For example, Native and Webhooks flags with
        // ImpersonateUser "ops" give "Native API,Manage Webhooks (impersonate user ops)".
        string getGrants()
        {
            var grants = new List<string>(10);
            if (key2.AllowNativeApi) grants.Add("Native API");
            if (key2.AllowPackagePromotionApi) grants.Add("Package Promotion API");
            if (key2.AllowWebhooksApi) grants.Add("Manage Webhooks");
            if (key2.AllowFeedManagementApi) grants.Add("Feed Management API");
            if (key2.AllowConnectorHealthApi) grants.Add("View Connector Health");
            if (key2.UseApiKeyTasks || key2.AllowFeedsApi) grants.Add("Use/Manage Feeds");
            if (key2.AllowRepackagingApi) grants.Add("Repackaging API");
            if (key2.AllowDockerBlobReaderApi) grants.Add("Docker Blob Reader API");

            var result = string.Join(",", grants);
            if (!string.IsNullOrEmpty(key2.ImpersonateUser)) result += " (impersonate user " + key2.ImpersonateUser + ")";
            return result;
        }

        // System keys test four flags, including AllowFeedsApi. The default branch tests
        // AllowFeedManagementApi instead, and its "blocked" case also requires promotion and
        // repackaging to be off. Any mix between all-on and all-off falls through to the
        // comma-joined grant list.
        switch (key2?.ApiKeyType ?? ApiKeyType.Unspecified)
        {
            case ApiKeyType.System:
                if (key2.AllowConnectorHealthApi && key2.AllowNativeApi && key2.AllowWebhooksApi && key2.AllowFeedsApi)
                    return new AhTableCell(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.Warning, Solid = false });
                else if (!key2.AllowConnectorHealthApi && !key2.AllowNativeApi && !key2.AllowWebhooksApi && !key2.AllowFeedsApi)
                    return new AhTableCell(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });
                else
                    return new AhTableCell(getGrants());
            case ApiKeyType.Feed:
                return new AhTableCell(getTasks());
            case ApiKeyType.Personal:
                // Personal keys show only the impersonated user; none of the Allow flags are
                // consulted.
                return new AhTableCell("impersonate user " + (key?.ApiKey?.ImpersonateUser ?? ""));

            default:
                if (key2.AllowConnectorHealthApi && key2.AllowNativeApi && key2.AllowWebhooksApi && key2.AllowFeedManagementApi)
                    return new AhTableCell(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.Warning, Solid = false });
                else if (!key2.AllowConnectorHealthApi && !key2.AllowNativeApi && !key2.AllowWebhooksApi && !key2.AllowFeedManagementApi && !key2.AllowPackagePromotionApi && !key2.AllowRepackagingApi)
                    return new AhTableCell(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });
                else
                    return new AhTableCell(getGrants());
        }
    }
}
