/*
 * Builds the feed's storage and retention management page from three parts: a properties table
 * with rows for storage, storage path, Docker blob storage, deletion records and drop path; a
 * retention rules section with edit and delete buttons for each rule and warnings about whether
 * rules can actually delete; and a table of the ten largest packages or Docker repositories. Modal
 * links reload the page content when they close, so changes made in dialogs appear without a full
 * refresh. Two Ajax endpoints sit beside the page. One turns retention off by rewriting the feed's
 * serialized configuration and clearing the feed cache. The other streams deletion records as a
 * CSV download, using the feed id that the page puts in the download link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using System.Collections;
using System.Linq;
using Privobex.Data;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/storage")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
internal class ManageFeedStoragePage : ManageFeedPageBase
{
    /// <summary>
    /// The feed id goes into the URL as the "FeedId" argument.
    /// </summary>
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedStoragePage>(Arg("FeedId", feedId));

    /// <summary>
    /// Both tables are filled before any section is added, but sections reach the page in this
    /// order: retention warnings, retention rules, storage properties, largest packages.
    /// </summary>
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = "Storage & Retention Rules for " + this.Feed.FeedName;

        // BuildPackageStorage and BuildDropPath both append to this one table, so the rows appear
        // as storage, storage path, blob storage, deletion records, then drop path.
        var ctlProperties = new StyledTable { Class = "properties" };
        this.BuildPackageStorage(ctlProperties, content);
        this.BuildDropPath(ctlProperties, content);

        var largestPackagesTable = new StyledTable(new StyledTableHeaderRow(this.Feed.PackageTypeName + " Name", "Downloads", "Size")) { Class = "largest-properties" };
        await this.BuildLargestPackages(largestPackagesTable);

        // The rules are fetched once and reused for the warnings, the heading links, the
        // empty-state info box and the rules table.
        var retentionRules = await DB.FeedRetentionRules_GetRulesAsync(this.Feed.FeedId);
        // Warnings appear only when at least one rule exists. The disabled check comes first, so a
        // free-edition feed with retention switched off shows only the "inactive" warning.
        if (retentionRules.Count > 0)
        {
            if (!this.Feed.FeedConfig.RetentionRulesEnabled)
            {
                // inactive
                content.Controls.Add(
                    InfoBox.Warning(
                        new P(PrivobexDocsLink.RetentionRules("Feed retention"), " is inactive on this feed. You can still configure and dry-run rules, but nothing will actually get deleted."),
                        new ActionButtonContainer(
                            new ButtonLink("Activate Feed Retention", ActivateRetentionRulesPage.BuildUrl(this.FeedId)).ToModalLink(updateOnClose: true)
                        )
            ));
            }
            else if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                // invalid license or free-tier - can't delete anything
                content.Controls.Add(
                    InfoBox.Warning(
                        PrivobexDocsLink.RetentionRules("Feed retention"), " is not available in ProGet Free. You can still configure and dry-run rules, but nothing will actually get deleted."
                    )
                );
            }
        }

        // Of the activate and inactivate links, only the one matching RetentionRulesEnabled is
        // visible, and both (with their separator) are hidden when there are no rules. The "add"
        // link is always shown. Either the info box (zero rules) or the rules table (one or more)
        // is visible, never both.
        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    "Retention Rules",
                    new SimplePageControl(
                        // inactive link
                        new A(ActivateRetentionRulesPage.BuildUrl(this.FeedId), "activate") { Visible = !this.Feed.FeedConfig.RetentionRulesEnabled }.ToModalLink(updateOnClose: true),
                        new ActionHyperLink(ActionHandlerDirective.Create(InactivateRetention, this.FeedId), "inactivate") { Visible = this.Feed.FeedConfig.RetentionRulesEnabled, RefreshOnClose = true },
                        " | "
                    ) { Visible = retentionRules.Count > 0 },
                    // add new rule
                    new A(EditRetentionRulePage.BuildUrl(this.Feed.FeedId), "add").ToModalLink(updateOnClose: content)
                ),
                new InfoBox(InfoBoxType.Information, "You can configure retention rules to automatically reclaim disk space by deleting old or unused " + this.Feed.PackageTypeName.ToLower() + "s that meet criteria you define, ", "such as unused or old versions. ", "Learn more about ", PrivobexDocsLink.RetentionRules("Retention Rules"), " in our documentation.") { Visible = retentionRules.Count == 0 },
                new StyledTable(this.GetRetentionRules(retentionRules, content)) { Visible = retentionRules.Count > 0 }
            )
        );

        // The cloud storage notice is shown only on free, edge-node or invalid licenses; the
        // properties table always follows it.
        content.Controls.Add(
            new TitledContainer(
                "Storage Properties",
                new InfoBox(
                    InfoBoxType.Information,
                    "Amazon S3 and Azure Blob storage are not available in ProGet free. ",
                    "Learn more about ", PrivobexDocsLink.CloudStorage("Cloud Package Stores"), " in our documentation."
                ) { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
				ctlProperties
            )
        );

        // The header row counts as one row, so a count above 1 means there is at least one package
        // row.
        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Top 10 Largest " + this.Feed.PackageTypeName + "s"),
                largestPackagesTable
        )
        {
            // hide if only header row (i.e. no rows)
            Visible = largestPackagesTable.Rows.Count > 1
        }
        );
    }

    /// <summary>
    /// Loads the feed, clears only the retention flag, serializes the whole configuration and
    /// writes it back; the configuration is the final argument and every other argument is null.
    /// </summary>
    [AjaxMethod]
    private static void InactivateRetention(int feedId)
    {
        // An unknown feed id throws before anything is written.
        var feed = Feed.GetFeed(feedId) ?? throw new ArgumentException(nameof(feedId));
        feed.FeedConfig.RetentionRulesEnabled = false;

        var serializedConfig = feed.FeedConfig.SerializeToPersistedObjectXml();
        DB.Feeds_SetFeedProperty(feedId, null, null, null, null, null, null, null, null, null, null, serializedConfig);

        // The cache is cleared after the write so later reads of the feed do not use the old
        // configuration.
        FeedCache.Invalidate();
    }

    private void BuildPackageStorage(StyledTable ctlProperties, ContentContainer content)
    {
        // Bower feeds get no storage rows at all, including the deletion records row.
        if (this.Feed is BowerFeed)
            return;

        // The "re-index" link is added only for feeds that support verification. When it is
        // absent, CreateDualLinkCell leaves out the separator.
        ctlProperties.Rows.Add(
            new StyledTableRow(
                "Storage",
                new LiteralHtml(this.Feed.RawFileSystem.GetDescription().ToHtml()),
                CreateDualLinkCell(
                    new ModalHyperLink(SetPackageStorePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content },
                    this.Feed.SupportsVerification ? new ModalHyperLink(VerifyFeedPage.BuildUrl(this.FeedId.Id), "re-index") { UpdateOnClose = content } : null 
                )
        ));

        // The storage path and Docker blob storage rows apply only when the feed's file system is
        // a DirectoryFileSystem.
        if (this.Feed.RawFileSystem is DirectoryFileSystem)
        {
            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Storage Path",
                    this.Feed.StoragePath,
                    new ModalHyperLink(SetFeedPathOverridePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content }));

            if (this.Feed is DockerFeed dockerFeed)
            {
                // The SimpleControl cast gives both branches of the conditional a common type. The
                // enabled branch shows the configured Docker blob storage library.
                ctlProperties.Rows.Add(
                    new StyledTableRow(
                        "Common Blob Storage",
                        dockerFeed.UseCommonBlobStorage ? 
                            (SimpleControl)new SimplePageControl(InfoBlock.Success("Enabled"), " - ", ProGetConfig.Storage.DockerBlobStorageLibrary) : 
                            new SimplePageControl(InfoBlock.Info("Disabled"), " - blobs are stored in this feed's storage path"),
                        new ModalHyperLink(ConfigureBlobStoragePage.BuildUrl(this.FeedId.Id), "change") { UpdateOnClose = content }
                    )
                );
            }
        }

        // The deletion records row appears only for feeds with active replication configured.
        if (this.Feed.HasActiveReplicationConfiguration)
        {
            // Standard package feeds query with YNIndicator.No and all other feeds with Yes. A
            // null count is displayed as 0.
            var deletedCount = DB.Packages_GetDeletedPackageCount(this.FeedId, this.Feed is IStandardPackageFeed ? YNIndicator.No : YNIndicator.Yes) ?? 0;
            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Deletion Records",
                    WUtil.FormatCount(deletedCount) + " deleted packages",
                    new StyledTableCell(
                        new A($"{Ajax.GetUrl((Action<AhHttpContext>)ExportDeletionRecords)}?feedId={this.FeedId.Id}", "download"),
                        " | ",
                        new ModalHyperLink(ConfigureDeletionRecordsPage.BuildUrl(this.FeedId.Id), "configure") { UpdateOnClose = content }
                    )
                )
            );
        }

    }

    private void BuildDropPath(StyledTable ctlProperties, ContentContainer content)
    {
        var feed = this.Feed;
        // Feeds implementing either drop path interface get the row. A null or empty path is shown
        // as italic "not configured".
        if (feed is IDropPathFeed or ISpecializedDropPathFeed)
        {
            ctlProperties.Rows.Add(
                new StyledTableRow(
                    "Drop Path",
                    !string.IsNullOrEmpty(this.Feed.DropPath) ? this.Feed.DropPath : (SimpleControl)new I("not configured"),
                    CreateDualLinkCell(
                        new ModalHyperLink(SetDropPathPage.BuildUrl(this.Feed.FeedId), "configure") { UpdateOnClose = content }
                    )
            ));
        }
    }

    /// <summary>
    /// For example, (change, null) renders "change", and (change, re-index) renders "change |
    /// re-index".
    /// </summary>
    private static StyledTableCell CreateDualLinkCell(ISimpleControl control1, ISimpleControl? control2 = null)
    {
        var cell = new StyledTableCell();
        cell.Controls.Add(control1);
        if (control2 is not null)
        {
            cell.Controls.Add(new Span(" | "));
            cell.Controls.Add(control2);
        }
        return cell;
    }

    private async Task BuildLargestPackages(StyledTable largestPackagesTable)
    {
        // The data context is disposed when the method returns, after whichever branch ran has
        // finished reading.
        using var context = new Privobex.ProGet.Data.DB.Context();
        if (this.Feed is DockerFeed)
        {
            var tags = await context.DockerImages_GetTagsAsync(this.FeedId);
            // Docker tags are grouped by repository, and image sizes and download counts are
            // summed per repository. For example, two tags of 30 MB and 50 MB give an 80 MB
            // repository. The ten largest by total size are kept.
            var largestRepositories = tags
                .GroupBy(p => p.Repository_Name)
                .Select(pGroup => new
                {
                    RepositoryName = pGroup.Key,
                    Total_Size = pGroup.Sum(t => t.DockerImage_Size),
                    Total_Downloads = pGroup.Sum(t => t.Download_Count)
                })
                .OrderByDescending(p => p.Total_Size)
                .Take(10);

            foreach (var largestRepo in largestRepositories)
            {
                largestPackagesTable.Rows.Add(
                    new StyledTableRow(
                        new A(RepositoryOverviewPage.BuildUrl(this.FeedId, largestRepo.RepositoryName), largestRepo.RepositoryName),
                        largestRepo.Total_Downloads,
                        WUtil.FormatSize(largestRepo.Total_Size ?? 0)
                    )
                );
            }
        }
        else
        {
            // Ten rows are requested from the database and then sorted again by size in memory, so
            // the display order is descending whatever order the query returns.
            var largestPackages = await context.Dashboards_GetLargestPackagesAsync(this.FeedId, 10);
            foreach (var dbPackage in largestPackages.OrderByDescending(p => p.Total_Size))
            {
                largestPackagesTable.Rows.Add(
                    new StyledTableRow(
                        new A(ListPackageVersionsPage.BuildUrl(this.FeedId, dbPackage.Group_Id, dbPackage.Package_Id), dbPackage.Package_Name),
                        dbPackage.Total_Downloads,
                        WUtil.FormatSize(dbPackage.Total_Size ?? 0)
                    )
                );
            }
        }
    }

    /// <summary>
    /// Rows follow the rule sequence numbers. Edit and delete URLs identify a rule by feed id and
    /// sequence number, and each description comes from the rule's persisted XML configuration.
    /// </summary>
    private List<StyledTableRow> GetRetentionRules(IList<FeedRetentionRules_Extended> rules, ContentContainer content)
    {
        return rules
            .OrderBy(r => r.Sequence_Number)
            .Select(r => new StyledTableRow(
                GetRuleDescription(r.FeedRetention_Configuration.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>()),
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
            ))
            .ToList();
    }

    private SimplePageControl GetRuleDescription(FeedRetentionRuleConfiguration rule)
    {
        // desc describes when deletion stops. The size trigger is multiplied by 1024 before
        // formatting; for example, a trigger of 1048576 is passed to FormatSize as 1073741824.
        string desc, size;
        if (rule.SizeTrigger != null)
        {
            // When SizeExclusive is set, the limit applies to the matching packages rather than to
            // the whole feed.
            if (rule.SizeExclusive)
                desc = $" until matching {this.Feed.PackageTypeName.ToLowerInvariant()}s occupy less than " + WUtil.FormatSize(rule.SizeTrigger.Value * 1024);
            else
                desc = $" until feed occupies less than " + WUtil.FormatSize(rule.SizeTrigger.Value * 1024);
        }
        else
        {
            desc = " from the feed";
        }

        // The filters are materialized so they can be counted before they are joined.
        var filters = GetFilters().ToList();
        // A rule with no filters targets everything. It is shown as Danger with no size trigger,
        // and as Warning when a size limit stops the deletion.
        if (filters.Count == 0)
            return new InfoBlock("Delete ", new B("All " + this.Feed.PackageTypeName + "s"), " " + desc)
            {
                BlockType = rule.SizeTrigger == null ? InfoBlockType.Danger : InfoBlockType.Warning,
                Solid = false,
                Title = "This rule has no filters and will likely delete content you want to keep"
            };

        // For example, with PackageTypeName "Package", filters "cached connector packages" and
        // "prerelease packages", and no size trigger, this gives "Delete Packages (cached
        // connector packages, prerelease packages)  from the feed". The doubled space comes from
        // desc's leading space.
        return new Div($"Delete {this.Feed.PackageTypeName}s ({String.Join(", ", filters)}) {desc}");

        // The order of the yield statements sets the order in which filters appear in the
        // description.
        IEnumerable<string> GetFilters()
        {
            var packageType = this.Feed.PackageTypeName.ToLowerInvariant();
            if (rule.DeleteCached)
                yield return "cached connector " + packageType + "s";

            // On Docker feeds the prerelease flag is described as untagged manifests instead of
            // prerelease versions.
            if (this.Feed is DockerFeed)
            {
                if (rule.DeletePrereleaseVersions)
                    yield return "untagged manifests";
            }
            else
            {
                if (rule.DeletePrereleaseVersions)
                    yield return "prerelease " + packageType + "s";
            }

            // Comma-separated patterns get a space after each comma; for example, "a*,b*" becomes
            // "matching a*, b*".
            if (!String.IsNullOrWhiteSpace(rule.DeletePackageIds))
                yield return "matching " + rule.DeletePackageIds.Replace(",", ", ");

            if (!String.IsNullOrWhiteSpace(rule.KeepPackageIds))
                yield return "not matching " + rule.KeepPackageIds.Replace(",", ", ");

            if (rule.KeepUsedWithinDays != null)
                yield return $"not requested for {rule.KeepUsedWithinDays} days";

            if (rule.KeepVersionCount != null)
                yield return $"all except the most recent {rule.KeepVersionCount} versions";

            if (rule.TriggerDownloadCount != null)
                yield return $"with fewer than {rule.TriggerDownloadCount} downloads";

            if (!String.IsNullOrWhiteSpace(rule.DeleteVersions))
                yield return "matching " + rule.DeleteVersions.Replace(",", ", ");

            if (!String.IsNullOrWhiteSpace(rule.KeepVersions))
                yield return "not matching " + rule.KeepVersions.Replace(",", ", ");

            if (rule.KeepIfActivelyConsumed)
                yield return "not consumed by other " + packageType + "s";

            if (rule.KeepConsumedWithinDays != null)
                yield return $"not consumed for {rule.KeepConsumedWithinDays} days";

            if (rule.KeepPackageUsageRemovedDays != null)
                yield return $"with all package usage removed for more than {rule.KeepPackageUsageRemovedDays} days";
        }
    }

    /// <summary>
    /// Privileges are checked inside the method against the feed named in the query string, not by
    /// the page's attribute.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void ExportDeletionRecords(AhHttpContext context)
    {
        // A missing or non-integer feedId produces an HTTP 400.
        if (!int.TryParse(context.Request.QueryString["feedId"], out var feedId))
            throw new HttpException(400, "Missing feedId.");
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedSecurity, feedId);

        using var feed = Feed.GetFeed(feedId);

        context.Response.ContentType = "text/csv";
        // The download file name is the feed name followed by "_deletes.csv".
        context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + feed.FeedName + "_deletes.csv\"");
        // The writer is declared after the stream, so it is disposed first and flushes its buffer
        // into the stream before the stream closes.
        using var stream = context.GetOutputStreamWithCompression();
        using var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding);

        // Standard package feeds write one formatted package version identifier and the updated
        // date per line. Other feeds decode four byte fields as UTF-8 into separate columns,
        // followed by the deleted date. Both formats write dates in the round-trip "O" format.
        if (feed is IStandardPackageFeed)
        {
            foreach (var r in DB.Context.Default.Packages_GetDeletedPackages23(feedId))
            {
                writer.Write(new PackageVersionId(new PackageNameId(feed.FeedType, r.Package_Name, r.Group_Name), r.Version_Text, r.File_Type));
                writer.Write(',');
                writer.Write(r.Updated_Date.ToString("O"));
                writer.WriteLine();
            }
        }
        else
        {
            foreach (var r in DB.Context.Default.Packages_GetDeletedPackages(feedId))
            {
                writer.Write(PrivobexLib.UTF8Encoding.GetString(r.Group_Name));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(r.Package_Name));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(r.Version_Text));
                writer.Write(',');
                writer.Write(PrivobexLib.UTF8Encoding.GetString(r.File_Type));
                writer.Write(',');
                writer.Write(r.DeletedOn_Date.ToString("O"));
                writer.WriteLine();
            }
        }
    }

    protected override void AddSideBySideResources()
    {
        // Loads the stylesheet for this page's tables, including the "properties" and
        // "largest-properties" classes.
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeedstoragepage.cs.css"));
    }
}
