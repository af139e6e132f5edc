/*
 * Renders one feed's storage settings, drop path, retention rules and largest packages, and serves
 * two AJAX endpoints for that feed. AddContentControlsAsync has BuildPackageStorage and
 * BuildDropPath fill a shared properties table, fills the largest-packages table, then loads the
 * retention rules once and reuses that list for the warnings, the heading links and the rules
 * table. Modal links set UpdateOnClose to the page content, so the content is redrawn after a
 * dialog closes. InactivateRetention clears the retention flag, saves the serialized feed config
 * and invalidates FeedCache. ExportDeletionRecords checks the caller's rights for the requested
 * feed, then streams its deletion records as CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

/// <summary>
/// Feed and FeedId are inherited from ManageFeedPageBase; every builder below reads them.
/// </summary>
[CanonicalUrl("/feed/manage/storage")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureFeed)]
internal class ManageFeedStoragePage : ManageFeedPageBase
{
    /// <summary>
    /// The feed id travels as the "FeedId" URL argument.
    /// </summary>
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedStoragePage>(Arg("FeedId", feedId));

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = "Storage & Retention Rules for " + this.Feed.FeedName;

        // Rows are appended in call order: storage, storage path, blob storage, usage and deletion
        // records from BuildPackageStorage, then drop path from BuildDropPath. The table is placed
        // in the "Storage Properties" container further down.
        StyledTable ctlProperties = new() { Class = "properties" };

        BuildPackageStorage(ctlProperties, content);
        BuildDropPath(ctlProperties, content);

        // The header's first column takes the feed's package type name, e.g. "Package Name".
        StyledTable largestPackagesTable = new(new StyledTableHeaderRow(
            this.Feed.TypeInfo.PackageTypeName + " Name", "Downloads", "Size"
        ))
        {
            Class = "largest-properties"
        };

        await BuildLargestPackages(largestPackagesTable);

        // Fetched once; its Count decides which warning, heading links, intro box and rules table
        // are shown.
        var rules = await DB.FeedRetentionRules_GetRulesAsync(this.Feed.FeedId);
        if (rules.Count > 0)
        {
            // The warnings appear only when at least one rule exists. An inactive feed gets the
            // activation prompt, and the licensing warning is then not shown.
            if (!this.Feed.FeedConfig.RetentionRulesEnabled)
            {
                content.Controls.Add(
                    InfoBox.Warning(
                        new P(PrivobexDocsLink.RetentionRules("Feed retention"), " is inactive on this feed. You can still configure and dry-run rules, but nothing will actually get deleted."),
                        new ActionButtonContainer(new ButtonLink(ActivateRetentionRulesPage.BuildUrl(this.FeedId.Id), "Activate Feed Retention").ToModalLink(true))
                    )
                );
            }
            else if (LicensingInformation.IsFreeEditionOrInvalid && !LicensingInformation.IsEdgeNode)
            {
                // Edge nodes are excluded from this free-edition warning.
                content.Controls.Add(
                    InfoBox.Warning(
                        PrivobexDocsLink.RetentionRules("Feed retention"), " is not available in ProGet Free. You can still configure and dry-run rules, but nothing will actually get deleted."
                    )
                );
            }
        }

        // The heading shows either "activate" or "inactivate", depending on RetentionRulesEnabled.
        // "add" is always present and opens the rule editor with no sequence number.
        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    "Retention Rules",
                    new SimplePageControl(
                        new A(ActivateRetentionRulesPage.BuildUrl(this.FeedId.Id), "activate")
                        {
                            Visible = !this.Feed.FeedConfig.RetentionRulesEnabled
                        }.ToModalLink(true),
                        new ActionHyperLink(ActionHandlerDirective.Create<int>(InactivateRetention, this.FeedId.Id), "inactivate")
                        {
                            Visible = this.Feed.FeedConfig.RetentionRulesEnabled,
                            RefreshOnClose = true
                        },
                        " | "
                    )
                    {
                        // With no rules, the activate/inactivate pair is hidden and only the intro
                        // InfoBox and "add" remain.
                        Visible = rules.Count > 0
                    },
                    new A(EditRetentionRulePage.BuildUrl(this.Feed.FeedId, null), "add").ToModalLink(content)
                ),
                new InfoBox()
                {
                    Visible = rules.Count == 0,
                    Contents =
                    [
                        "You can configure retention rules to automatically reclaim disk space by deleting old or unused " + this.Feed.TypeInfo.PackageTypeName.ToLower() + "s that meet criteria you define, ",
                        "such as unused or old versions. ",
                        "Learn more about ",
                        PrivobexDocsLink.RetentionRules("Retention Rules"),
                        " in our documentation."
                    ]
                },
                new StyledTable(GetRetentionRules(rules, content)) { Visible = rules.Count > 0 }
            )
        );

        // The cloud-storage notice shows whenever
        // LicensingInformation.IsFreeEditionEdgeNodeOrInvalid is true.
        content.Controls.Add(
            new TitledContainer
            (
                "Storage Properties",
                new InfoBox
                {
                    Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid,
                    Contents =
                    [
                        "Amazon S3 and Azure Blob storage are not available in ProGet free. ",
                        "Learn more about ",
                        PrivobexDocsLink.CloudStorage("Cloud Package Stores"),
                        " in our documentation."
                    ]
                },
                ctlProperties
            )
        );

        // BuildLargestPackages adds at most ten rows. The container is shown only when Rows holds
        // more than one entry.
        content.Controls.Add(
            new TitledContainer
            (
                new TitledContainerHeading("Top 10 Largest " + this.Feed.TypeInfo.PackageTypeName + "s"),
                largestPackagesTable
            )
            {
                Visible = largestPackagesTable.Rows.Count > 1
            }
        );
    }

    [AjaxMethod]
    private static void InactivateRetention(int feedId)
    {
        var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId);

        feed.FeedConfig.RetentionRulesEnabled = false;

        // The whole FeedConfig is serialized, so every other config value loaded with the feed is
        // written back unchanged.
        var configXml = Persistence.SerializeToPersistedObjectXml(feed.FeedConfig);

        // Only the config XML argument is given a value; every other property argument is passed
        // as null.
        DB.Feeds_SetFeedProperty(
            feedId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            configXml,
            null,
            null
        );

        // Runs after the database write, so feed data read later is not served from the cache with
        // the old flag.
        FeedCache.Invalidate();
    }

    /// <summary>
    /// Bower feeds return before any row is added, so they get no storage, usage or deletion rows.
    /// </summary>
    private void BuildPackageStorage(StyledTable ctlProperties, ContentContainer content)
    {
        if (this.Feed is BowerFeed)
            return;

        FileSystem? fileSystem = null;
        object sizeHtml;

        // fileSystem is assigned before GetDescription runs. If the description fails, fileSystem
        // is still set and the directory-specific rows below are still added.
        try
        {
            // A missing file system is turned into an exception, so it ends in the same error row
            // as a failing store.
            fileSystem = this.Feed.RawFileSystem ?? throw new InvalidOperationException("File System Not Set");

            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Storage",
                    new LiteralHtml(fileSystem.GetDescription().ToHtml(), false),
                    CreateDualLinkCell(
                        new ModalHyperLink(SetPackageStorePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content },
                        new ModalHyperLink(TestPackageStorePage.BuildUrl(this.FeedId.Id), "test"),
                        new ModalHyperLink(VerifyFeedPage.BuildUrl(this.FeedId.Id), "re-index") { UpdateOnClose = content }
                    )
                )
            );
        }
        catch (Exception ex)
        {
            // The exception message becomes the tooltip. Only a "re-configure" link is offered,
            // using the BuildUrl overload with true.
            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Storage",
                    new InfoBlock(InfoBlockType.Error, "Error Loading") { Title = ex.Message },
                    CreateDualLinkCell(
                        new ModalHyperLink(SetPackageStorePage.BuildUrl(this.FeedId.Id, true), "re-configure") { UpdateOnClose = content }
                    )
                )
            );
        }

        // Only directory-backed stores get the path and Docker blob rows. When RawFileSystem was
        // null, fileSystem stays null and these rows are skipped.
        if (fileSystem is DirectoryFileSystem)
        {
            // Sandbox edition hides the editable storage path.
            if (!LicensingInformation.IsSandboxEdition)
            {
                ctlProperties.Rows.Add(
                    new StyledTableRow(
                        "Storage Path",
                        this.Feed.StoragePath,
                        new ModalHyperLink(SetFeedPathOverridePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content }
                    )
                );
            }

            if (this.Feed is DockerFeed dockerFeed)
            {
                // When enabled, the row names ProGetConfig's Docker blob storage library, or
                // "default" in sandbox edition.
                ctlProperties.Rows.Add(
                    new StyledTableRow(
                        "Common Blob Storage",
                        !dockerFeed.UseCommonBlobStorage
                            ? new SimplePageControl(InfoBlock.Info("Disabled"), " - blobs are stored in this feed's storage path")
                            : new SimplePageControl(InfoBlock.Success("Enabled"), " - ", !LicensingInformation.IsSandboxEdition ? ProGetConfig.Storage.DockerBlobStorageLibrary : "default"),
                        new ModalHyperLink(ConfigureBlobStoragePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content }
                    )
                );
            }
        }

        // A null total from the database is shown as zero.
        var totalSize = DB.FeedPackageVersions_GetTotalSize(this.FeedId).GetValueOrDefault();

        // With a 10 GB quota, 9.5 GB in use (≥ 90%) shows as Error, 8.5 GB (≥ 80%) as Warning, and
        // 7 GB as Success. A quota that does not parse shows the plain size.
        if (StorageQuotaSize.TryParse(this.Feed.FeedConfig.StorageQuota, out var quota))
        {
            sizeHtml = new InfoBlock(
                totalSize >= quota.ToByteSize() * 0.9 ? InfoBlockType.Error :
                totalSize >= quota.ToByteSize() * 0.8 ? InfoBlockType.Warning :
                InfoBlockType.Success,
                $"{WUtil.FormatSize(totalSize)} / {WUtil.FormatSize(quota.ToByteSize())}"
            )
            {
                Solid = false
            };
        }
        else
        {
            sizeHtml = WUtil.FormatSize(totalSize);
        }

        ctlProperties.Rows.Add(
            new StyledTableRow(
                "Storage Usage",
                sizeHtml,
                new ModalHyperLink(ConfigureFeedQuotaPage.BuildUrl(this.FeedId), "configure quota") { UpdateOnClose = content }
            )
        );

        // The deletion-records row appears only when the feed has an active replication
        // configuration.
        if (this.Feed.HasActiveReplicationConfiguration)
        {
            // The flag is the bool "feed is not IPackageFeed" cast to YNIndicator. This is the
            // same split ExportDeletionRecords uses to choose its query.
            var count = DB.Packages_GetDeletedPackageCount(this.FeedId, (YNIndicator)(this.Feed is not IPackageFeed)).GetValueOrDefault();

            // The "download" link points at ExportDeletionRecords' AJAX URL and adds a feedId
            // query value, which that method parses.
            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Deletion Records",
                    WUtil.FormatCount(count) + " deleted packages",
                    new StyledTableCell(
                        new A($"{Ajax.GetUrl(ExportDeletionRecords)}?feedId={this.FeedId.Id}", "download"),
                        " | ",
                        new ModalHyperLink(ConfigureDeletionRecordsPage.BuildUrl(this.FeedId.Id), "configure") { UpdateOnClose = content }
                    )
                )
            );
        }
    }
    /// <summary>
    /// Sandbox edition, Conan feeds, and feeds that are neither IPackageFeed nor AssetFeed get no
    /// drop-path row.
    /// </summary>
    private void BuildDropPath(StyledTable ctlProperties, ContentContainer content)
    {
        if (LicensingInformation.IsSandboxEdition || this.Feed is ConanFeed)
            return;

        if (this.Feed is not IPackageFeed && this.Feed is not AssetFeed)
            return;

        // A null or empty drop path shows an italic "not configured" instead of text.
        ctlProperties.Rows.Add(
            new StyledTableRow(
                "Drop Path",
                !string.IsNullOrEmpty(this.Feed.Data.DropPath_Text) ? this.Feed.Data.DropPath_Text : (object)new I("not configured"),
                CreateDualLinkCell(
                    new ModalHyperLink(SetDropPathPage.BuildUrl(this.Feed.FeedId), "configure") { UpdateOnClose = content }
                )
            )
        );
    }

    /// <summary>
    /// Joins up to three links with " | " separators. control3 is added only when control2 is
    /// present, so passing control3 alone drops it.
    /// </summary>
    private static StyledTableCell CreateDualLinkCell(ISimpleControl control1, ISimpleControl? control2 = null, ISimpleControl? control3 = null)
    {
        StyledTableCell cell = new();
        cell.Controls.Add(control1);
        if (control2 != null)
        {
            cell.Controls.Add(new Span(" | "));
            cell.Controls.Add(control2);
            if (control3 != null)
            {
                cell.Controls.Add(new Span(" | "));
                cell.Controls.Add(control3);
            }
        }

        return cell;
    }

    /// <summary>
    /// Docker feeds rank repositories by summed tag size; other feeds rank packages returned by the
    /// dashboard query.
    /// </summary>
    private async Task BuildLargestPackages(StyledTable largestPackagesTable)
    {
        // The context is disposed when the method ends, after both branches have enumerated their
        // results.
        using var context = new DB.Context();

        if (this.Feed is DockerFeed)
        {
            var repositories = await context.DockerImages_GetTagsAsync(this.FeedId, null);

            // Loads every tag, then groups by repository and sums size and downloads. For example,
            // tags of 100 MB and 50 MB in one repository count as 150 MB. The ten largest
            // repositories are kept.
            foreach (var repository in repositories.GroupBy(p => p.Repository_Name).Select(pGroup => new { RepositoryName = pGroup.Key, Total_Size = pGroup.Sum(t => t.DockerImage_Size), Total_Downloads = pGroup.Sum(t => t.Download_Count) })
                .OrderByDescending(p => p.Total_Size).Take(10))
            {
                largestPackagesTable.Rows.Add(new StyledTableRow(
                    new A(RepositoryOverviewPage.BuildUrl(this.FeedId, repository.RepositoryName), repository.RepositoryName),
                    repository.Total_Downloads,
                    WUtil.FormatSize(repository.Total_Size ?? 0)
                ));
            }
        }
        else
        {
            // The query is limited to 10 rows; the sort below only fixes the display order by
            // size.
            var packages = await context.Dashboards_GetLargestPackagesAsync(this.FeedId, 10);

            foreach (var package in packages.OrderByDescending(p => p.Total_Size))
            {
                // A null Total_Size is formatted as 0.
                largestPackagesTable.Rows.Add(new StyledTableRow(
                    new A(ListPackageVersionsPage.BuildUrl(this.FeedId, package.Group_Id, package.Package_Id), package.Package_Name),
                    package.Total_Downloads,
                    WUtil.FormatSize(package.Total_Size ?? 0)
                ));
            }
        }
    }

    /// <summary>
    /// Rules are listed in Sequence_Number order. Each stored configuration is deserialized with
    /// deflate, and the edit and delete URLs are keyed by feed id plus sequence number.
    /// </summary>
    private List<StyledTableRow> GetRetentionRules(IList<FeedRetentionRules_Extended> rules, ContentContainer content)
    {
        return rules
                .OrderBy(r => r.Sequence_Number)
                .Select(
                    r => new StyledTableRow(
                        GetRuleDescription(Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(r.FeedRetention_Configuration, deflate: true)),
                        new ActionButtonContainer(
                            new SmallEditButton
                            {
                                Href = EditRetentionRulePage.BuildUrl(r.Feed_Id, r.Sequence_Number),
                                UpdateOnClose = content
                            },
                            new SmallDeleteButton(DeleteRetentionRulePage.BuildUrl(r.Feed_Id, r.Sequence_Number))
                            {
                                UpdateOnClose = content
                            }
                        )
                    )
                ).ToList();

    }

    /// <summary>
    /// Each rule setting yields a phrase or null, and the non-null phrases are joined into one
    /// sentence. For example, a rule with DeletePrereleaseVersions and KeepVersionCount 5 on a
    /// "Package" feed gives "Delete Packages (prerelease packages, all except the most recent 5
    /// versions)  from the feed". The double space comes from the leading space in the trigger
    /// text.
    /// </summary>
    private SimplePageControl GetRuleDescription(FeedRetentionRuleConfiguration rule)
    {
        var seasOff = rule.DeleteCached ? $"cached connector {this.Feed.TypeInfo.PackageTypeName.ToLowerInvariant()}s" : null;
        // On Docker feeds the prerelease option is described as untagged manifests.
        var prereleaseNoun = rule.DeletePrereleaseVersions ? (this.Feed is DockerFeed ? "untagged manifests" : $"prerelease {this.Feed.TypeInfo.PackageTypeName.ToLowerInvariant()}s") : null;
        // Commas gain a following space: "a,b" becomes "matching a, b".
        var packageId = !string.IsNullOrWhiteSpace(rule.DeletePackageIds) ? $"matching {rule.DeletePackageIds.Replace(",", ", ")}" : null;
        var keepID = !string.IsNullOrWhiteSpace(rule.KeepPackageIds) ? $"not matching {rule.KeepPackageIds.Replace(",", ", ")}" : null;
        var keepUsed = rule.KeepUsedWithinDays is int uwd ? $"not requested for {uwd} days" : null;
        var keepVersions = rule.KeepVersionCount is int vc ? $"all except the most recent {vc} versions" : null;
        var keepDownloads = rule.TriggerDownloadCount is int dc ? $"with fewer than {dc} downloads" : null;
        var deleteVersions = !string.IsNullOrWhiteSpace(rule.DeleteVersions) ? $"matching {rule.DeleteVersions.Replace(",", ", ")}" : null;
        var keepVersion = !string.IsNullOrWhiteSpace(rule.KeepVersions) ? $"not matching {rule.KeepVersions.Replace(",", ", ")}" : null;
        var keepConsumed = rule.KeepIfActivelyConsumed ? $"not consumed by other {this.Feed.TypeInfo.PackageTypeName.ToLowerInvariant()}s" : null;
        var keepConsumedDays = rule.KeepConsumedWithinDays is int consumedDays ? $"not consumed for {consumedDays} days" : null;
        var deleteEmptyFolders = rule.DeleteEmptyFolders ? $"empty folders" : null;

        // The array order fixes the phrase order, and Where drops the settings that yielded null.
        var filters = new[] { seasOff, prereleaseNoun, packageId, keepID, keepUsed, keepVersions, keepDownloads, deleteVersions, keepVersion, keepConsumed, keepConsumedDays, deleteEmptyFolders }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

        // SizeTrigger is multiplied by 1024 before formatting. SizeExclusive switches the wording
        // from the whole feed to only the matching items.
        var trigger = rule.SizeTrigger != null ?
            (!rule.SizeExclusive ? $" until feed occupies less than {WUtil.FormatSize(rule.SizeTrigger.Value * 1024)}" : $" until matching {this.Feed.TypeInfo.PackageTypeName.ToLowerInvariant()}s occupy less than {WUtil.FormatSize(rule.SizeTrigger.Value * 1024)}")
            : " from the feed";

        // A rule with no filters targets every item. It shows as Error when no size trigger limits
        // it, and as Warning when one does.
        if (filters.Count == 0)
        {
            return new InfoBlock(
                "Delete ",
                new B("All " + this.Feed.TypeInfo.PackageTypeName + "s"),
                " " + trigger
            )
            {
                BlockType = rule.SizeTrigger == null ? InfoBlockType.Error : InfoBlockType.Warning,
                Solid = false,
                Title = "This rule has no filters and will likely delete content you want to keep"
            };
        }

        return new Div($"Delete {this.Feed.TypeInfo.PackageTypeName}s ({string.Join(", ", filters)}) {trigger}");
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void ExportDeletionRecords(AhHttpContext context)
    {
        // A missing or non-numeric feedId stops the request with HTTP 400 before any output is
        // written.
        if (!int.TryParse(context.Request.QueryString["feedId"], out var feedId))
            throw new HttpException(400, "Missing feedId.");

        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConfigureFeed, feedId);

        var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId);

        context.Response.ContentType = "text/csv";
        // The download is named after the feed, e.g. "MyFeed_deletes.csv".
        context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + feed.FeedName + "_deletes.csv\"");

        // Disposing the writer at method end flushes the CSV into the compressed response stream.
        using var writer = new StreamWriter(context.GetOutputStreamWithCompression(), PrivobexLib.UTF8Encoding);
        // Package feeds write one PackageVersionId text plus its update date per line. Other feeds
        // write five columns: group, name, version, file type and deletion date.
        if (feed is IPackageFeed)
        {
            foreach (var deletedPackage in DB.Context.Default.Packages_GetDeletedPackages23(feedId))
            {
                writer.Write(new PackageVersionId(new PackageNameId(feed.FeedType, deletedPackage.Package_Name, deletedPackage.Group_Name), deletedPackage.Version_Text, deletedPackage.File_Type));
                writer.Write(',');
                // "O" is the round-trip ISO 8601 date format.
                writer.Write(deletedPackage.Updated_Date.ToString("O"));
                writer.WriteLine();
            }
        }
        else
        {
            foreach (DeletedPackages deletedPackage in DB.Context.Default.Packages_GetDeletedPackages(feedId))
            {
                // These columns are byte arrays, decoded with PrivobexLib.UTF8Encoding before
                // writing.
                writer.Write(PrivobexLib.UTF8Encoding.GetString(deletedPackage.Group_Name));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(deletedPackage.Package_Name));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(deletedPackage.Version_Text));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(deletedPackage.File_Type));
                writer.Write(',');
                writer.Write(deletedPackage.DeletedOn_Date.ToString("O"));
                writer.WriteLine();
            }
        }
    }

    /// <summary>
    /// Loads the stylesheet that styles the "properties" and "largest-properties" table classes
    /// used above.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeedstoragepage.cs.css"));
}
