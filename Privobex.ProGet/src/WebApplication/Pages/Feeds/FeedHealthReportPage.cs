/*
 * Renders a feed's integrity report page and a modal page for choosing which integrity checks run
 * on that feed. The report page looks up the feed by its query-string id, reads the latest stored
 * health record, and picks one status box: disabled, never run, errors, warnings or success. When
 * a valid record exists it adds warnings for turned-off check types and one titled section per
 * finding list. Docker feeds get two image sections and other feeds get seven package sections.
 * Both pages persist changes by serializing the feed configuration back with
 * Feeds_SetFeedProperty.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using A = Privobex.Web.Controls.SimpleHtml.A;
using P = Privobex.Web.Controls.SimpleHtml.P;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// Report page for a single feed, gated by the ManageFeed task. It works only on the feed named
    /// in the query string.
    /// </summary>
    [PageTitle("Feed Integrity Report")]
    [CanonicalUrl("/feed/integrity-report")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class FeedHealthReportPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string by the argument name "FeedId", which BuildUrl writes below.
        /// </summary>
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// Explicit IScopedByFeed member that exposes the same id as a nullable int. It relies on
        /// FeedId converting to int?.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL with a single FeedId argument. The argument name must match the
        /// property name so the id binds back on the next request.
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgumentProvider.BuildUrl<FeedHealthReportPage>(Arg("FeedId", feedId));
        }

        /// <summary>
        /// Builds the whole page on each request. The feed lookup and the status checks run before
        /// any content is added, so an unknown id fails with 404 and nothing is rendered.
        /// </summary>
        protected override void CreateChildControls()
        {
            // get the basic feed
            var feed = FeedCache.GetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
            // Set only after the lookup succeeds, so the feed name is always available here.
            this.Title = feed.Feed_Name + " Feed Integrity Report";

            // get the report
            var report = DB.Feeds_GetHealth(feed.Feed_Id).FirstOrDefault();

            // Holds all status boxes and report sections, in the order they are added. It goes
            // into MainContent under the banner at the end.
            var container = new ContentContainer();

            // Only the explicit None setting counts as disabled. A null setting (the "Enabled
            // (recommended)" choice in the modal) is not equal to None, so it falls through to the
            // report branches.
            if (feed.FeedConfiguration.IntegrityCheck == FeedIntegrityCheckOptions.None)
            {
                // The button posts back to the EnableFeedIntegrityCheck_Click local function
                // declared at the end of this method.
                container.Controls.Add(
                    new CuteInfoBox(
                        "Feed Integrity Check is Disabled",
                        new SimplePageControl(
                            new P("ProGet will perform feed integrity checks during the ", new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedIntegrity Scheduled Job").ToSecuredLink(ProGetSecuredTask.ManageScheduledTasks), " to prevent errors or unexpected behaviors when accessing content in the feed. However, this is disabled for this feed."),
                            new ActionButtonContainer(new PostBackButtonLink("Enable Feed Integrity Checks", EnableFeedIntegrityCheck_Click))
                        ),
                        "package-approval.svg"
                    )
                );
            }
            else if (report == null || !report.Report_Xml.IsValid)
            {
                // Covers both a feed with no health row and a row whose stored XML could not be
                // read as a report. In both cases no finding lists are shown.
                container.Controls.Add(
                    new CuteInfoBox(
                        "Feed Integrity Check has Never Run",
                        new SimplePageControl(
                            new P("ProGet will perform feed integrity checks during the ", new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedIntegrity Scheduled Job").ToSecuredLink(ProGetSecuredTask.ManageScheduledTasks), " to prevent errors or unexpected behaviors when accessing content in the feed. However, this has not been run for this feed yet.")
                        ),
                        "package-approval.svg"
                    )
                );
            }
            else
            {
                // Read only after IsValid was checked above, so the report value is available from
                // here on.
                var info = report.Report_Xml.Value;

                // create helper controls that remain the same
                var remarks = new P(
                    "Note that ProGet will routinely perform an integrity check at the end of the ",
                    new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedIntegrity Scheduled Job").ToSecuredLink(ProGetSecuredTask.ManageScheduledTasks),
                    $". You can ",
                    new A(ConfigureFeedIntegritySettingPage.BuildUrl(this.FeedId), "disable this check").ToModalLink(),
                    $" if you are experiencing performance problems."
                );
                // The remarks paragraph and this button container are built once but added in only
                // one of the three branches below. Each control instance is therefore placed on
                // the page at most once.
                var actionContainer = new ActionButtonContainer(new OpenModalButtonLink(VerifyFeedPage.BuildUrl(feed.Feed_Id), "Run Feed Reindex"));

                // Errors are checked before warnings, so a report with both flags set shows only
                // the error box.
                if (info.ErrorsDetected)
                {
                    container.Controls.Add(
                        new CuteInfoBox(
                            "Feed Integrity Check Reported Errors",
                            new SimplePageControl(
                                new P("There were some errors detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(report.Created_Date, DateTimeFormat.Full) + "), which will cause errors when accessing specific content in the feed. You can fix these by reindexing the feed."),
                                remarks,
                                actionContainer
                            ),
                            "package-approval.svg"
                        )
                        {
                            BoxType = InfoBoxType.Error,
                        }
                    );
                }
                else if (info.WarningsDetected)
                {
                    // Reached only when no errors were flagged. It has the same layout as the
                    // error box but uses the Warning box type and does not mention errors in its
                    // text.
                    container.Controls.Add(
                        new CuteInfoBox(
                            "Feed Integrity Check Reported Errors",
                            new SimplePageControl(
                                new P("There were some warnings detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(report.Created_Date, DateTimeFormat.Full) + "), which may cause unexpected behaviors when accessing content in the feed. You can fix these by reindexing the feed."),
                                remarks,
                                actionContainer
                            ),
                            "package-approval.svg"
                        )
                        {
                            BoxType = InfoBoxType.Warning,
                        }
                    );
                }
                else
                {
                    // Success box without the reindex button; only the remarks paragraph is added.
                    container.Controls.Add(
                        new CuteInfoBox(
                            "Good News: Feed Integrity Check was Successful!",
                            new SimplePageControl(
                                new P("No issues were detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(report.Created_Date, DateTimeFormat.Full) + ")."),
                                remarks
                            ),
                            "package-approval.svg"
                        )
                        {
                            BoxType = InfoBoxType.Success,
                        }
                    );
                }

                // The null-conditional call makes a null setting compare as not false, so a null
                // setting shows neither warning. Hash checks take precedence: with the setting at
                // Compliance, HashCheck is missing and only this warning appears, even if another
                // setting lacked both flags.
                if (feed.FeedConfiguration.IntegrityCheck?.HasFlag(FeedIntegrityCheckOptions.HashCheck) == false)
                {
                    container.Controls.Add(
                        InfoBox.Warning(
                            new H2("File Hash Checks are Disabled"),
                            new P($"We recommend to ", new A(ConfigureFeedIntegritySettingPage.BuildUrl(this.FeedId), "reenable them").ToModalLink(), $" unless there are specific performance issues.")
                        )
                    );
                }
                else if (feed.FeedConfiguration.IntegrityCheck?.HasFlag(FeedIntegrityCheckOptions.Compliance) == false)
                {
                    // Shown only when hash checks are on but the Compliance flag is absent, for
                    // example when the setting is HashCheck.
                    container.Controls.Add(
                        InfoBox.Warning(
                            new H2("Compliance Checks are Disabled"),
                            new P($"We recommend to ", new A(ConfigureFeedIntegritySettingPage.BuildUrl(this.FeedId), "reenable them").ToModalLink(), $" unless there are specific performance issues.")
                        )
                    );
                }

                // feed type-specific reports
                if (feed.FeedType == FeedType.Docker)
                {
                    // Docker feeds report only the two image-layer lists. The package-oriented
                    // lists below are skipped for them.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Images with Missing Layers",
                            "These Docker images have layers with missing blobs on disk and will not be usable.",
                            info.ImagesWithMissingLayers
                        )
                    );

                    container.Controls.Add(
                        CreateHealthContainer(
                            "Images with Incorrect Layers",
                            "These Docker images have a layer whose content does not match its hash.",
                            info.ImagesWithIncorrectLayers
                        )
                    );
                }
                else
                {
                    // For every non-Docker feed the seven package lists below are always added,
                    // each as its own titled section even when empty.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages with Nonnormalized Versions",
                            "These packages have versions indexed in ProGet's database in an improper form, which could potentially cause issues with replication.",
                            info.NonnormalizedVersions
                        )
                    );

                    // Each list is passed through CreateHealthContainer. Package rows there are
                    // parsed as package URLs and turned into links where possible.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages with Incorrect Hashes",
                            "These packages have a hash recorded in ProGet's database that does not match its expected value. This may indicate that the package has been modified or tampered with in storage.",
                            info.IncorrectHashes
                        )
                    );
                    // A database entry whose file is absent from storage; this list and the others
                    // follow the same empty and non-empty rendering rules.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Missing Packages",
                            "These packages have a database entry but are missing from storage. This means that any attempt at downloading them will fail, and is usually caused by the package file being deleted from outside of ProGet.",
                            info.MissingFiles
                        )
                    );
                    // Missing hashes are described as harmless, but they still appear as a section
                    // like every other list.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages with Missing Hashes",
                            "These packages are missing some calculated hash values. This will not cause any errors but we recommend running a verification job to generate these to improve data integrity.",
                            info.MissingHashes
                        )
                    );
                    // Rows are passed as strings and parsed to package links in
                    // ConvertToPackageHtml.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages with Invalid Names",
                            "These packages are indexed under an invalid name for the package type.",
                            info.IncorrectNames
                        )
                    );
                    // Package-level leftovers with no remaining versions.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Orphaned Package Entries",
                            "These package-level entries were left behind after all versions of a package have been deleted.",
                            info.OrphanedFeedPackages
                        )
                    );
                    // Verbatim string so the doubled quotes render as literal quotes around
                    // hidden.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages using Duplicated Names",
                            @"These packages are indexed using a ""hidden"" duplicated name (i.e. myPackage and MyPackage), which can cause strange display issues or missing versions",
                            info.DuplicateNames
                        )
                    );
                    // Last of the seven package lists; the order of these calls is the on-page
                    // order.
                    container.Controls.Add(
                        CreateHealthContainer(
                            "Packages using Duplicated Versions",
                            "These packages are indexed twice (i.e. myPackage-4.2.0 vs MyPackage-4.2.0), which can cause strange display issues or missing versions",
                            info.DuplicateVersions
                        )
                    );
                }
            }

            // The banner is added first, with a Manage Feed link, and the container follows. This
            // happens in every branch above, including the disabled and never-run cases.
            this.MainContent.Add(
                new ProGetBanner(
                    this.FeedId,
                    "Feed Integrity Report"
                )
                {
                    { "Manage Feed", ManageFeedPropertiesPage.BuildUrl(this.FeedId) }
                },
                container
            );

            // Local function captured by the enable button. It sets every check option on the feed
            // object from FeedCache, stores the serialized configuration, and then redirects to
            // the same raw URL. The redirect makes the next request rebuild the page from the
            // saved setting instead of showing the stale disabled box.
            void EnableFeedIntegrityCheck_Click()
            {
                // save the property update
                feed.FeedConfiguration.IntegrityCheck = FeedIntegrityCheckOptions.All;
                // Writes the entire feed configuration, not just the integrity option, so other
                // settings on the same object are saved as they currently are.
                DB.Feeds_SetFeedProperty(feed.Feed_Id, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfiguration));

                // reload the page to show the fixed experience
                this.Context.Response.Redirect(this.Context.Request.RawUrl);
            }

            // Wraps one finding list in a titled section. A null or empty list becomes a "No " +
            // title section with only the description; for example, an empty MissingFiles list
            // shows "No Missing Packages".
            TitledContainer CreateHealthContainer(string title, string description, string[] rows)
            {
                if (rows == null || rows.Length == 0)
                {
                    return new TitledContainer(
                        "No " + title,
                        new P(description)
                    );
                }

                // Docker rows are shown as plain text, one table row per string.
                if (feed.FeedType == FeedType.Docker)
                {
                    return new TitledContainer(
                        title,
                        new P(description),
                        new AhTable(rows.Select(r => new AhTableRow(r)))
                    );
                }
                else
                {
                    // Non-Docker rows go through ConvertToPackageHtml, which the table enumerates
                    // lazily.
                    return new TitledContainer(
                        title,
                        new P(description),
                        new AhTable(ConvertToPackageHtml(rows))
                    );
                }
            }

            // Iterator that yields one table row per input string, converting each package URL
            // into a link to that version's overview page within this feed.
            IEnumerable<AhTableRow> ConvertToPackageHtml(IEnumerable<string> purls)
            {
                foreach (string purl in purls)
                {
                    // Strings that do not parse as a package URL are shown verbatim instead of
                    // being dropped, so no finding disappears from the table.
                    if (!PUrl.TryParse(purl, out var purlObject))
                    {
                        yield return new AhTableRow(purl);
                        continue;
                    }

                    // Builds the name and version identity used both for the link target and for
                    // the link text.
                    var version = PackageVersionId.FromPUrl(purlObject);

                    // The link text is the readable package name, a space and the version, for
                    // example a parsed name and version of 4.2.0 render as that name followed by
                    // 4.2.0.
                    yield return new AhTableRow(
                        new A(
                            PackageOverviewPage.BuildUrl(this.FeedId, version),
                            version.Name.ToReadableName() + " " + version.Version
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Modal settings page, nested in the report page and opened from its "disable this check"
        /// and "reenable them" links.
        /// </summary>
        [PageTitle("Feed Integrity Settings")]
        [CanonicalUrl("/feed/integrity-report/configure")]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        [ModalPage]
        internal sealed class ConfigureFeedIntegritySettingPage : ProGetSimplePage, IScopedByFeed
        {
            [IdQueryStringArgument]
            public FeedId FeedId { get; set; }
            int? IScopedByFeed.FeedId => this.FeedId;

            /// <summary>
            /// Same single-argument URL scheme as the report page, with the name matching the
            /// FeedId property.
            /// </summary>
            public static string BuildUrl(FeedId feedId)
            {
                return HttpArgumentProvider.BuildUrl<ConfigureFeedIntegritySettingPage>(Arg("FeedId", feedId));
            }

            /// <summary>
            /// Builds a four-choice dropdown from the current setting and saves the choice on
            /// postback.
            /// </summary>
            protected override void CreateChildControls()
            {
                // get the feed
                var feed = FeedCache.GetFeed(this.FeedId);

                // create settings dropdown list
                var ddlSettings = new Select(
                    new Option("Enabled (recommended)", ""),
                    new Option("Run without file hash checks", FeedIntegrityCheckOptions.Compliance.ToString(), feed.FeedConfiguration.IntegrityCheck == FeedIntegrityCheckOptions.Compliance),
                    new Option("Run without compliance checks", FeedIntegrityCheckOptions.HashCheck.ToString(), feed.FeedConfiguration.IntegrityCheck == FeedIntegrityCheckOptions.HashCheck),
                    new Option("Disabled (not recommended)", FeedIntegrityCheckOptions.None.ToString(), feed.FeedConfiguration.IntegrityCheck == FeedIntegrityCheckOptions.None)
                );

                // The warning text, the dropdown and the Save/Close buttons make up the whole
                // modal body.
                this.MainContent.Add(
                    InfoBox.Warning("Unless you're facing specific performance problems during the FeedIntegrity Scheduled Job, we do not recommend disabling this job. If you need to disable this check, please let us know so we can try to improve performance."),
                    new SlimFormField("Options:", ddlSettings),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Save",
                            onClick: () =>
                            {
                                // The cases match the enum member names that ToString wrote as
                                // option values. The empty value of the "Enabled (recommended)"
                                // choice, or any other string, maps to null; the report page
                                // treats null as enabled and shows no disabled-check warnings.
                                feed.FeedConfiguration.IntegrityCheck = ddlSettings.SelectedValue switch
                                {
                                    "Compliance" => FeedIntegrityCheckOptions.Compliance,
                                    "HashCheck" => FeedIntegrityCheckOptions.HashCheck,
                                    "None" => FeedIntegrityCheckOptions.None,
                                    _ => null
                                };
                                // Persists the whole serialized configuration, as the enable
                                // button on the report page does.
                                DB.Feeds_SetFeedProperty(feed.Feed_Id, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfiguration));

                                // removed cached integrity errors if check is disabled
                                if (feed.FeedConfiguration.IntegrityCheck == FeedIntegrityCheckOptions.None)
                                {
                                    // Replaces the stored health record with a default
                                    // FeedHealthInfo, so old findings are no longer kept for a
                                    // disabled feed. The cache is invalidated after the write so
                                    // later lookups reload the feed.
                                    DB.Feeds_RecordHealth(feed.Feed_Id, Persistence.SerializeToPersistedObjectXml(new FeedHealthInfo()), false, false);
                                    // Invalidated only on this branch; the other choices change
                                    // just the stored configuration.
                                    FeedCache.Invalidate();
                                }

                                // redirect to the main report
                                this.CloseModalWindow();
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
