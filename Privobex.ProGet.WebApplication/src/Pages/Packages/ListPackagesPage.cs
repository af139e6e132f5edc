/*
 * Renders the package listing page for one feed. CreateChildControlsAsync resolves the Feed
 * property, redirects Docker and Assets feeds to their own pages, and rejects feeds that are not
 * IBrowsablePackageFeed. It then builds a banner with a search box, a count selector and the API
 * endpoint, an action-button menu, optional onboarding tips, and a PackageList control.
 * PackageList is paired with the Search and Count query arguments through a SimpleFilter and
 * wrapped in an AjaxContentRenderer. When PackageList initializes, it searches the feed, adds
 * connector warnings, and then adds one card per result or a single empty-state message chosen by
 * feed type. The tip buttons call the static SetTipFlag AJAX method, which records a dismissed
 * FeedTips flag on the feed.
 */
using System.Diagnostics;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.ScheduledTasks.Maven;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Quartz;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

/// <summary>
/// Page scoped to a single feed through IScopedByFeed; the Feed, Search and Count properties are
/// the state it shares with the nested PackageList.
/// </summary>
[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
internal sealed class ListPackagesPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Div that holds the search results. It builds all of its children in InitializeAsync rather
    /// than in its constructor, and reads the owning page's Feed, Search, Count and HTTP Context
    /// while doing so.
    /// </summary>
    private sealed class PackageList : Div
    {
        /// <summary>
        /// The owning page, used for its feed, its query arguments, its cancellation token and as
        /// the source passed to LogSink when logging errors.
        /// </summary>
        private readonly ListPackagesPage page;

        /// <summary>
        /// Keeps the owning page and sets the package-list class on this div.
        /// </summary>
        public PackageList(ListPackagesPage listRepositoriesPage)
        {
            this.page = listRepositoriesPage;
            this.Class = "package-list";
        }

        /// <summary>
        /// Percent-encodes every character that could end or break a single-quoted CSS url(...)
        /// value: single and double quotes, backslash, control characters below 0x20, and DEL. Each
        /// of these becomes % plus two uppercase hex digits, so a single quote (0x27) becomes %27
        /// and a tab (0x09) becomes %09. All other characters, including non-ASCII ones, are copied
        /// unchanged.
        /// </summary>
        private static string EscapeCssUrl(string url)
        {
            // The initial capacity equals the input length, which is exact when no character needs
            // encoding.
            var sb = new System.Text.StringBuilder(url.Length);
            foreach (var c in url)
            {
                if (c == '\'' || c == '"' || c == '\\' || c < 0x20 || c == 0x7F)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the real work so that any exception is logged against the page and shown as an
        /// error box inside the list, instead of failing the whole render. Controls added before
        /// the exception stay in place, above the error box.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            try
            {
                await InitializeAsyncInternal();
            }
            catch (Exception ex)
            {
                LogSink.LogError(page, ex);
                this.Controls.Add(
                    InfoBox.Error(Localization.ListPackagesPage.PackageList.ErrorListingPackages(ex.Message))
                );
            }
        }

        /// <summary>
        /// Builds the list in a fixed order: connector errors or indexing notices first, then
        /// either one card per result or one empty-state message, and finally the base Div
        /// initialization.
        /// </summary>
        private async Task InitializeAsyncInternal()
        {
            // The context is disposed when this method returns. Other database calls in this
            // method go through the statically imported DB members rather than this context.
            using var context = new DB.Context();

            var feed = this.page.Feed;
            // Mutates the page's shared Feed object before searching, so anything that reads the
            // feed later in this request sees ConnectorFilterUsage set to None.
            feed.ConnectorFilterUsage = ConnectorFilterUsage.None;

            var licenses = await context.Licenses_GetLicensesAsync();
            var licenseDict = licenses.LicenseUrls.ToDictionary(
                keySelector: k => k.License_Url,
                elementSelector: v => licenses.Licenses_Extended.FirstOrDefault(l => l.License_Id == v.License_Id)
            );

            // Asks the feed for up to page.Count results matching page.Search, with true as the
            // third argument. CreateChildControlsAsync answers feeds that are not
            // IBrowsablePackageFeed with a 400 before creating this list; a failed cast here would
            // be caught by InitializeAsync anyway.
            var feedResults = await ((IBrowsablePackageFeed)feed).SearchPackagesAsync(page.Search, page.Count, true);
            // Take caps the list again in case the feed returns more than requested: with Count 25
            // and 30 results, only the first 25 are rendered. A Count of zero or below gives an
            // empty list, which leads to the empty-state branches.
            var results = feedResults.Results
                .Take(page.Count)
                .ToList();

            // show any connector errors encountered while querying the feed's connectors
            var indexingWarningAdded = false;
            // Connector errors and indexing notices exclude each other. When any error is
            // reported, the lock check is skipped and indexingWarningAdded stays false.
            if (feedResults.Errors.Count > 0)
            {
                // Each connector error string becomes one list item under a single warning
                // paragraph.
                this.Controls.Add(
                    InfoBox.Warning(
                        new P(Localization.ListPackagesPage.PackageList.ConnectorsError),
                        new Ul(from e in feedResults.Errors select new Li(e))
                    )
                );
            }
            else
            {
                // if any local index files are being updated, show a message (but don't show the message if there are errors)

                foreach (var connector in feed.Connectors)
                {
                    // Only connectors that use local index files are checked for an index update
                    // in progress.
                    if (connector is ILocalIndexFileConnector)
                    {
                        // Asks the database whether the index-file lock is held for this connector
                        // and this machine's name; only a Yes result produces a notice.
                        if ((ConnectorIndexFiles_IsLockTaken(connector.ConnectorId, Environment.MachineName)) == YNIndicator.Yes)
                        {
                            // Each updating connector gets its own warning box headed by its name.
                            var messageBox = InfoBox.Warning(new H2($"{connector.ConnectorName} is Currently Updating"));
                            // Only the first updating connector's box carries the explanatory
                            // paragraph. Its wording depends on whether any results came back, and
                            // it links to that connector's overview page.
                            if (!indexingWarningAdded)
                            {
                                messageBox.Controls.Add(new P(results.Count != 0 ? "The results below may not be up to date" : "There are no local packages in this feed", "; see the ", new A(ViewConnectorPage.BuildUrl(connector.ConnectorId, feed.FeedId), "connector overview page"), " for the latest status."));
                            }
                            this.Controls.Add(messageBox);
                            // Once set, this flag suppresses the generic no-packages message at
                            // the end of the empty-state chain.
                            indexingWarningAdded = true;
                        }
                    }
                }
            }

            // show a list of packages
            if (results.Count > 0)
            {
                // Results are awaited one at a time, which keeps the cards in search-result order.
                // GetResultMarkupAsync turns a failure for one package into an error card, so the
                // remaining packages still render.
                foreach (var result in results)
                {
                    this.Controls.Add(await GetResultMarkupAsync(result));
                }
            }
            // if no packages were found
            else if (feed.Connectors.Count == 0 && string.IsNullOrEmpty(page.Search))
            {
                // Only the first matching empty-state branch runs, tested in this order: no
                // connectors and no search, Maven, Maven2, any search, PyPI, Conan, and finally a
                // generic message. This branch means the feed has no connectors and no search
                // text; the package type name is pluralised by appending s.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoLocalPackages(feed.PackageTypeName + "s"))
                );
            }
            else if (feed is ProGet.Feeds.Maven.MavenFeed)
            {
                // For this Maven feed type, the message depends only on whether search text was
                // entered; the feed's connectors are not inspected.
                if (string.IsNullOrEmpty(page.Search))
                {
                    this.Controls.Add(
                        InfoBox.Info(
                            Localization.ListPackagesPage.PackageList.Maven.NoMavenListing
                        )
                    );
                }
                else
                {
                    // The search term is placed in the title paragraph, followed by a fixed
                    // explanatory paragraph.
                    this.Controls.Add(
                        InfoBox.Info(
                            new P(Localization.ListPackagesPage.PackageList.Maven.NoArtifactsFound.Title(page.Search)),
                            new P(Localization.ListPackagesPage.PackageList.Maven.NoArtifactsFound.Message)
                        )
                    );
                }
            }
            else if (feed is ProGet.Feeds.Maven2.Maven2Feed maven2Feed)
            {
                // Adds one notice per Maven2 connector about its index download, checked in this
                // order: no active task, an unfinished execution, then the next scheduled run.
                // Every case ends in continue, so each connector gets exactly one message.
                foreach (var connector in maven2Feed.Connectors)
                {
                    // GetOrCreateTask may return null. A null or inactive task is reported as the
                    // connector not being indexed.
                    var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(connector.Data);
                    if (task == null || !task.Active_Indicator)
                    {
                        // Public-repository connectors get example search links, written as
                        // relative ?Search= query strings that reload this page with Search set.
                        // Other connectors get a plain-text hint instead.
                        this.Controls.Add(
                            connector.IsPublicRepository
                            ? InfoBox.Info(
                                "Maven Central is not currently indexed, which means you won't be able to browse remote artifacts. You can try searching for artifacts by name, such as ", new A("?Search=org.junit.jupiter/junit-jupiter-api", "org.junit.jupiter/junit-jupiter-api"), " or ", new A("?Search=org.apache.logging.log4j/log4j-core", "org.apache.logging.log4j/log4j-core"), ". Or, you can enable index downloading on the Manage Connector page."
                            )
                            : InfoBox.Info($"The {connector.ConnectorName} is not currently being indexed; you can enable this on the Manage Feed page or try searching for artifacts by name such as \"my.company.com/my-app\".")
                        );
                        continue;
                    }

                    // Takes the first returned execution of the task whose run state code is not
                    // C. If one exists, the index is reported as still being built, with that
                    // execution's start date and a link to its progress page.
                    if (Executions_GetExecutions(1, task.ScheduledTask_Id, null, null, null, null, null).FirstOrDefault(e => e.ExecutionRunState_Code != "C") is { } runningExecution)
                    {
                        this.Controls.Add(
                            InfoBox.Info($"The {connector.ConnectorName} is currently being indexed, and has been pending completion since {WUtil.FormatUtcDateTime(runningExecution.Start_Date, DateTimeFormat.Short)}; administrators may ", new A(ExecutionInProgressPage.BuildUrl(runningExecution.Execution_Id), "see the execution progress"), ", but you can still search for artifacts by name such as \"my.company.com/my-app\".")
                        );
                        continue;
                    }

                    try
                    {
                        // Builds a throwaway Quartz trigger from the trimmed cron text only to
                        // compute when it fires next; the trigger is never scheduled.
                        var trigger = TriggerBuilder.Create()
                            .WithCronSchedule(task.CronExpression_Text.Trim())
                            .Build();

                        // With no calendar and a count of 1, ComputeFireTimes returns at most the
                        // next fire time. An empty list means the schedule never fires, and it is
                        // turned into an exception so it is reported like an unparsable
                        // expression.
                        var nextFireTimes = TriggerUtils.ComputeFireTimes((Quartz.Spi.IOperableTrigger)trigger, null, 1);
                        if (nextFireTimes.Count == 0)
                            throw new InvalidOperationException("Trigger will not run.");

                        // The first fire time is formatted from its UTC value in the short date
                        // format.
                        this.Controls.Add(
                            InfoBox.Info($"The {connector.ConnectorName} will download the Maven Index file on {WUtil.FormatUtcDateTime(nextFireTimes[0].UtcDateTime, DateTimeFormat.Short)}. Until then, you will not be able to browse remote artifacts in this feed. You can try searching ", "for artifacts by name, such as ", new A("?Search=org.junit.jupiter/junit-jupiter-api", "org.junit.jupiter/junit-jupiter-api"), " or ", new A("?Search=org.apache.logging.log4j/log4j-core", "org.apache.logging.log4j/log4j-core"), ". Or, you can manually download the index on the Manage Connector page.")
                        );
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Invalid cron text, or a schedule with no future runs, is shown as an
                        // error for this connector only, and the loop moves on to the next
                        // connector.
                        this.Controls.Add(
                           InfoBox.Error($"The {connector.ConnectorName} has an invalid configuration for the scheduled index download: {ex.Message}")
                        );
                        continue;
                    }
                }

                // After all connector notices, a paragraph always points to the Maven feed
                // documentation, because this branch runs only when no results were found.
                this.Controls.Add(
                    new P("There are no local artifacts in this feed. Learn how to upload or deploy artifacts by reading our ", PrivobexDocsLink.Maven("Maven Feed"), " documentation.")
                );

            }
            else if (!string.IsNullOrEmpty(page.Search))
            {
                // Reached for feeds other than Maven and Maven2 when search text is set; the
                // message names both the pluralised package type and the search term.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoSearchResults(feed.PackageTypeName + "s", page.Search))
                );
            }
            else if (feed is ProGet.Feeds.Pypi.PypiFeed)
            {
                // From this branch on, Search is empty, and the first branch having failed means
                // the feed has at least one connector.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.PyPi.NoPackagesFound)
                );
            }
            else if (feed is ProGet.Feeds.Conan.ConanFeed)
            {
                // Conan feeds explain that connectors cannot list recipes and that cached content
                // appears once clients proxy through the feed.
                this.Controls.Add(
                    InfoBox.Info("There are no local recipes in this feed and Conan connectors do not support listing recipes. \nHowever, once you configure the Conan client to proxy all requests through this ProGet feed, you will start seeing cached recipes and packages.\nSee the " , PrivobexDocsLink.Conan("Conan Feed Documentation") ," to learn more." )
                );
            }
            else if (!indexingWarningAdded)
            {
                // Skipped when an indexing notice was already added, because that notice's
                // paragraph already says there are no local packages.
                this.Controls.Add(
                    InfoBox.Info(Localization.ListPackagesPage.PackageList.NoPackagesWithConnectors(feed.PackageTypeName + "s"))
                );
            }

            // Base initialization runs after all children have been added, and only when nothing
            // above threw.
            await base.InitializeAsync();

            return;

            // Turns any exception from building one card into an error InfoBox. The box is headed
            // with the package id, uses the exception message as its text, and puts the stack
            // trace in its Title.
            async Task<SimplePageControl> GetResultMarkupAsync(BrowsablePackageInfo result)
            {
                try
                {
                    return await GetResultMarkupInternalAsync(result);
                }
                catch (Exception ex)
                {
                    string? id = null;
                    // Reading result.Id can itself throw for a broken result, so it is guarded
                    // separately and falls back to unknown.
                    try
                    {
                        id = result.Id.ToString();
                    }
                    catch
                    {
                        id = "unknown";
                    }

                    return new InfoBox(
                        InfoBoxType.Error,
                        new H2("Error Displaying Package " + id),
                        "There was an error displaying the package: " + ex.Message
                    )
                    {
                        Title = ex.StackTrace
                    };
                }
            }

            // Builds one card: a package-container div holding an icon div and a description div.
            // The description later receives a linked heading, a list of quick facts and the
            // summary.
            async Task<Div> GetResultMarkupInternalAsync(BrowsablePackageInfo result)
            {
                var packageContainer = new Div
                {
                    Class = "package-container"
                };

                // The icon div gets the lowercased feed type as an extra class, and optionally a
                // background image and a badge.
                var icon = new Div
                {
                    Class = "icon-container"
                };

                var description = new Div
                {
                    Class = "description"
                };

                packageContainer.Controls.Add(
                    icon,
                    description
                );

                icon.Classes.Add(feed.FeedType.ToString().ToLower());

                if (!string.IsNullOrEmpty(result.IconUrl))
                {
                    // A custom icon is set as an inline background image. The URL is passed
                    // through EscapeCssUrl before it is placed inside the single-quoted url().
                    icon.Style = "background-image: url('" + EscapeCssUrl(result.IconUrl) + "')";
                }

                // Virtual is checked first, so a virtual result shows only the virtual badge even
                // when it is also not local. Other non-local results get the remote badge, and
                // local ones get no badge.
                if (result.IsVirtual)
                {
                    icon.Controls.Add(
                        new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package")
                        {
                            Class = "virtual"
                        }
                    );
                }
                else if (!result.IsLocal)
                {
                    icon.Controls.Add(
                        new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Package")
                        {
                            Class = "remote"
                        }
                    );
                }

                // quick infos
                var ulQuickInfos = new Ul();
                // The latest-version row appears only when Version is non-null and not
                // unspecified; it links to the package overview and shows DisplayVersion.
                if (result.Version is { IsUnspecified: false })
                {
                    ulQuickInfos.Controls.Add(
                        new Li(Localization.ListPackagesPage.PackageList.Package.LatestVersion, new A(PackageOverviewPage.BuildUrl(this.page.Feed.FeedId, result.Id), result.DisplayVersion) { Class = "version" })
                    );
                }
                if (feed.SupportsLicenses && feed.FeedConfig.LicensesEnabled)
                {
                    // Collects the codes of found license definitions into a case-insensitive set,
                    // so MIT and mit count once. The request's cancellation token is passed
                    // through.
                    var licenses = await result.GetFoundLicensesAsync(page.Context.CancellationToken)
                        .Select(f => f.Definition.Code)
                        .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, page.Context.CancellationToken);

                    // Found codes are joined with a comma and a space in the set's enumeration
                    // order. With none found, a hollow Not detected warning appears only for local
                    // or cached packages, and purely remote results get no license row.
                    if (licenses.Count != 0)
                    {
                        ulQuickInfos.Controls.Add(
                            new Li(Localization.ListPackagesPage.PackageList.Package.License, string.Join(", ", licenses))
                        );
                    }
                    else if (result.IsLocal || result.IsCached)
                    {
                        ulQuickInfos.Controls.Add(
                            new Li(
                                Localization.ListPackagesPage.PackageList.Package.License,
                                new InfoBlock("Not detected")
                                {
                                    Solid = false,
                                    BlockType = InfoBlockType.Warning
                                }
                            )
                        );
                    }
                }
                if (feed.SupportsVulnerabilities && feed.FeedConfig.VulnerabilitiesEnabled)
                {
                    // The lookup key is built from the result's feed type, name and group plus the
                    // normalized version string; the last argument is left at its default.
                    var packageVersion = new PackageVersionId(
                        new PackageNameId(result.Feed.FeedType, result.Name, result.Group),
                        result.Version.ToNormalizedUniqueString(),
                        default
                    );

                    var vulnerabilities = VulnerabilityMan.GetVulnerabilitiesForPackageVersion(packageVersion).ToList();

                    InfoBlockType infoBlockType;
                    LocalizedString status;
                    LocalizedString title;
                    // The first matching case sets the style and text. When
                    // LicensingInformation.IsFreeEditionEdgeNodeOrInvalid is true, the row shows
                    // Not Scanned as a warning whatever data was found. Otherwise the cases are
                    // tested in this order: none found, any entry with severity code E or a
                    // blocked download (Severe, error), any with a null assessment type
                    // (Unassessed, warning), all with severity code N (Assessed, information), and
                    // anything else (Vulnerable, warning). For example, one E entry plus one
                    // unassessed entry yields Severe, because that case is tested first.
                    if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                    {
                        // still allow viewing information, but pester them about not scanning
                        infoBlockType = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? InfoBlockType.Warning : InfoBlockType.Information;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.NotScanned.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.NotScanned.Title;
                    }
                    else if (vulnerabilities.Count == 0)
                    {
                        infoBlockType = InfoBlockType.Data;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.None.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.None.Title;
                    }
                    else if (vulnerabilities.Any(v => v.VulnerabilityInfo.Severity_Code == "E" || (v.VulnerabilityInfo.BlockDownload_Indicator == YNIndicator.Yes)))
                    {
                        infoBlockType = InfoBlockType.Error;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Severe.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Severe.Title;
                    }
                    else if (vulnerabilities.Any(v => v.VulnerabilityInfo.AssessmentType_Id == null))
                    {
                        infoBlockType = InfoBlockType.Warning;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Unassessed.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Unassessed.Title;
                    }
                    else if (vulnerabilities.All(v => v.VulnerabilityInfo.Severity_Code == "N"))
                    {
                        infoBlockType = InfoBlockType.Information;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Assessed.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Assessed.Title;
                    }
                    else
                    {
                        // CVE or Ill-Intended (if not blocked)
                        infoBlockType = InfoBlockType.Warning;
                        status = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Vulnerable.Status;
                        title = Localization.ListPackagesPage.PackageList.Package.Vulnerability.Vulnerable.Status;
                    }

                    // The visible block shows the status in the chosen style, and the row's
                    // tooltip carries the title text.
                    ulQuickInfos.Controls.Add(
                        new Li(
                            Localization.ListPackagesPage.PackageList.Package.Vulnerability.Vulnerabilities,
                            new InfoBlock(status)
                            {
                                Solid = false,
                                BlockType = infoBlockType
                            }
                        )
                        {
                            Class = "vulnerabilities",
                            Title = title.Value
                        }
                    );
                }

                // Compliance is shown only for standard package feeds and only for local or cached
                // results; remote-only results get no compliance row.
                if (this.page.Feed is IStandardPackageFeed)
                {
                    if (result.IsLocal || result.IsCached)
                    {
                        // The analysis returns a result value and optional notes; the first
                        // argument is passed as false.
                        var (analysisResult, analysisNotes) = await result.GetComplianceAnalysisAsync(false, page.Context.CancellationToken);
                        ulQuickInfos.Controls.Add(
                            new Li(
                                "Compliance: ", new InfoBlock(PackageAnalysisResults.GetName(PackageAnalysisResults.GetValue(analysisResult)))
                                                {
                                                    // NonCompliant, Exception and Pending map to the
                                                    // error style, InitializedRes maps to warning, and
                                                    // every other value, including None, maps to the
                                                    // plain data style.
                                                    Solid = false,
                                                    BlockType = analysisResult switch
                                                    {
                                                        ComplianceAnalysisResult.NonCompliant => InfoBlockType.Error,
                                                        ComplianceAnalysisResult.InitializedRes => InfoBlockType.Warning,
                                                        ComplianceAnalysisResult.Exception => InfoBlockType.Error,
                                                        ComplianceAnalysisResult.Pending => InfoBlockType.Error,
                                                        _ => InfoBlockType.Data
                                                    }
                                                })
                            {
                                // Notes take precedence as the tooltip. Without notes, only None
                                // reads as compliant, so every other result, even one drawn in
                                // data style, reads Package is not compliant.
                                Class = "package-analysis",
                                Title = analysisNotes ?? (analysisResult == ComplianceAnalysisResult.None ? "Package is compliant" : "Package is not compliant")
                            }
                        );
                    }
                }

                // Chooses the summary renderer by format: Markdown goes through
                // MarkdownTextElement, HTML becomes LiteralHtml with false, and any other format
                // becomes LiteralHtml with true.
                object summary = string.Empty;
                if (result.Summary.Format == TextFormat.Markdown)
                {
                    summary = new MarkdownTextElement(result.Summary.Text);
                }
                else if (result.Summary.Format == TextFormat.Html)
                {
                    summary = new LiteralHtml(result.Summary.Text, false);
                }
                else
                {
                    summary = new LiteralHtml(result.Summary.Text, true);
                }

                // Npm results link their heading to the package overview; every other feed type
                // links to the version list for the result's group and name.
                var headerUrl = feed.FeedType != FeedType.Npm
                    ? ListPackageVersionsPage.BuildUrl(feed.FeedId, result.Id.Group, result.Id.Name)
                    : PackageOverviewPage.BuildUrl(feed.FeedId, result.Id);

                string name;

                // When the result has a non-blank title and is not flagged to show its title in
                // place of its name, the heading uses the title and GroupAndName is inserted as
                // the first quick-info row, above the version. Otherwise the heading is
                // GroupAndTitle if ShowTitleInsteadOfName is set, or GroupAndName if not.
                if (!result.ShowTitleInsteadOfName && !string.IsNullOrWhiteSpace(result.PackageTitle))
                {
                    name = result.PackageTitle;
                    ulQuickInfos.Controls.Insert(0, new Li(result.GroupAndName));
                }
                else
                {
                    name = result.ShowTitleInsteadOfName ? result.GroupAndTitle : result.GroupAndName;
                }

                if (feed is ProGet.Feeds.Debian2.Debian2Feed)
                {
                    // The Cast throws if any canonical package is not an IDebian2Package, and the
                    // catch in GetResultMarkupAsync turns that into an error card.
                    var canonicalPackages = result.StandardCanonicalPackages.Cast<ProGet.Feeds.Debian2.IDebian2Package>();

                    // Adds three rows listing the distinct distributions, components and
                    // architectures across the result's canonical packages.
                    ulQuickInfos.Controls.Add(
                        new Li("Dist: ", GetSpans(canonicalPackages.Select(p => p.Distro).Distinct())),
                        new Li("Component: ", GetSpans(canonicalPackages.Select(p => p.Component).Distinct())),
                        new Li("Arch: ", GetSpans(canonicalPackages.Select(p => p.Architecture).Distinct()))
                    );
                }

                // Yields one Span per item with a single space string between items. For example,
                // [a, b, c] yields Span a, space, Span b, space, Span c. An empty source yields
                // nothing, so the row shows only its label.
                static IEnumerable<object> GetSpans(IEnumerable<string> source)
                {
                    var first = true;
                    foreach (var item in source)
                    {
                        if (!first) yield return " ";
                        yield return new Span(item);
                        first = false;
                    }
                }

                // The heading, quick facts and summary are added last, once every row has been
                // collected; the rows appear in the order of the Add and Insert calls above.
                description.Controls.Add(
                    new H3(new A(headerUrl, name)),
                    ulQuickInfos,
                    new Div(summary) { Class = "summary" }
                );

                return packageContainer;
            }
        }
    }

    /// <summary>
    /// The feed this page shows, read by PackageList and by IScopedByFeed. When it is null,
    /// CreateChildControlsAsync responds with a 404.
    /// </summary>
    public ProGet.Feeds.Feed? Feed { get; set; }

    /// <summary>
    /// Optional query-string text passed to the feed search; the SimpleFilter pairs it with the
    /// search box.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Search { get; set; }

    /// <summary>
    /// Optional query-string cap on the number of results, defaulting to 25. The drop-down offers
    /// 25 to 1000, but the property accepts any int, and zero or below produces an empty list.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;

    /// <summary>
    /// Gives the feed id for feed scoping, or null when Feed is not set.
    /// </summary>
    int? IScopedByFeed.FeedId => this.Feed?.FeedId;

    /// <summary>
    /// Builds /feeds/ plus the feed name with Uri.EscapeDataString applied; for example, a feed
    /// named my feed gives /feeds/my%20feed.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
        => "/feeds/" + Uri.EscapeDataString(feedId.Name);

    protected override async Task CreateChildControlsAsync()
    {
        // FeedCache.Invalidate is called before anything in this method reads the feed.
        FeedCache.Invalidate();

        // using accepts a null value, which is handled next; otherwise the feed is disposed when
        // this method exits on any path, including the redirects and exceptions.
        using var feed = this.Feed;

        if (feed == null)
        {
            throw new HttpException(404, "Feed not found.");
        }

        // Docker and Assets feeds have their own browsing pages, so the request is redirected and
        // nothing else is built.
        if (feed.FeedType == FeedType.Docker)
        {
            this.Context.Response.Redirect(ListRepositoriesPage.BuildUrl(this.Feed.FeedId));
            return;
        }
        else if (feed.FeedType == FeedType.Assets)
        {
            this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(feed.FeedName));
            return;
        }

        // Every other feed must be browsable; the cast result supplies the API endpoint title and
        // URL shown in the banner.
        if (feed is not IBrowsablePackageFeed browsableFeed)
        {
            throw new HttpException(400, "Feed does not support browsing.");
        }
        // header
        this.Title = feed.FeedName;

        var txtSearch = new AhTextInput();
        // The count choices are fixed, and each Option's text is the number itself.
        var ddlCount = new Select(new[] { 25, 50, 100, 500, 1000 }.Select(n => new Option(n.ToString())));

        // The banner shows the name, the Markdown description, the search and count inputs, and
        // the API endpoint in a copy box. The collection initializer adds a Feeds breadcrumb
        // linking to the feed list.
        var banner = new ProGetBanner(
            Feed.FeedName,
            new MarkdownTextElement(Feed.FeedDescription),
            new BannerSection(
                new Label(Localization.ListPackagesPage.Banner.Search(feed.PackageTypeName + "s")),
                txtSearch
            ),
            new BannerSection(
                new Label(Localization.ListPackagesPage.Banner.Count),
                ddlCount
            ),
            new BannerSection(
                browsableFeed.ApiEndpointTitle + ":",
                new ClipboardBox(browsableFeed.ApiEndpointUrl)
                {
                    Style = "font-size:75%; width:300px;"
                }
            )
        )
        {
            { Localization.Breadcrumb.Feeds, ListFeedsPage.BuildUrl() }
        };

        // A single menu collects the usage-instruction, manage, import, tile-view and add links.
        // Which links appear depends on licensing, permissions and layout configuration.
        var button = new MultiButtonLink();

        if (!ProGetConfig.Licensing.EdgeNode)
        {
            // Excludes instructions whose Id is in the feed config's hidden list. A null list
            // hides none, because the null-conditional Contains then yields null, and null != true
            // holds.
            var usageInstructions = await FeedUrlProvider.GetFeedUsageInstructionsAsync(Feed).Where(i => feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) != true).ToListAsync();

            if (usageInstructions.Count > 0)
            {
                foreach (var instruction in usageInstructions)
                {
                    button.AddLink(
                        new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(feed.FeedId, instruction.Id), instruction.Name)
                    );
                }
            }
        }
        // The manage and import links require the ManageFeed task on this specific feed.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, feed.FeedId))
        {
            button.AddLink(
                new A(Localization.ListPackagesPage.FeedButtons.ManageFeed) { Href = Feeds.Manage.ManageFeedPropertiesPage.BuildUrl(Feed.FeedId) }
            );

            button.AddLink(
                new A(Feeds.ImportPackagesPage.BuildUrl(feed.FeedId), "Import Packages")
                    .ToModalLink()
            );
        }
        // Adds the tile-view link when ShowViewAsList is true; a null FeedConfig or LayoutConfig
        // counts as false.
        if (feed.FeedConfig?.LayoutConfig?.ShowViewAsList == true)
        {
            button.AddLink(new A(ListPackagesTilePage.BuildUrl(feed.FeedId), "View as Tiles"));
        }

        // The add-package link is always created, is hidden for users without FeedUpload on this
        // feed, and is put in the menu only when EdgeNode is false.
        var btnAdd = FeedUrlProvider.GetAddPackageLink(feed);
        btnAdd.Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedUpload, feed.FeedId);
        if (!ProGetConfig.Licensing.EdgeNode)
        {
            button.AddLink(btnAdd);
        }
        // The container gets list-packages and the feed name as classes.
        this.MainContent.Add(
            banner,
            new ContentContainer(new ActionButtonContainer(button))
            {
                Classes = { "list-packages", Feed.FeedName }
            }
        );

        // onboarding (NEVER prompt them when they are on EdgeNode)
        if (!ProGetConfig.Licensing.EdgeNode && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed))
        {
            // The tips are added above the results. A false result from CreateOutOfBoxExperience
            // stops the page before the package list is built.
            var outOfBoxExperienceContainer = new ContentContainer();
            this.MainContent.Add(outOfBoxExperienceContainer);
            var indexingComplete = await CreateOutOfBoxExperience(feed, outOfBoxExperienceContainer.Controls);
            if (indexingComplete == false)
            {
                return;
            }
        }

        // results
        var packageList = new PackageList(this);

        // The SimpleFilter in the head maps the Search and Count argument names to the two inputs
        // and targets packageList.
        this.HeadContent.Add(
            new SimpleFilter(packageList)
            {
                { nameof(Search), txtSearch },
                { nameof(Count), ddlCount }
            }
        );

        var loading = new ContentContainer();
        // The list is not added directly; it goes inside an AjaxContentRenderer whose
        // LoadingContent is a loading block naming the pluralised package type.
        loading.Controls.Add(
            new AjaxContentRenderer(packageList)
            {
                LoadingContent = new InfoBlock(Localization.ListPackagesPage.LoadingPackagesMessage(feed.PackageTypeName + "s")) { BlockType = InfoBlockType.Loading, Solid = false }
            }
        );

        this.MainContent.Add(loading);
    }

    /// <summary>
    /// Adds at most one onboarding tip, tested in this order: vulnerability review, license
    /// restrictions, then CI/CD integration. Each tip is offered only when its feature applies to
    /// the feed and its flag is not yet set in HideFeedTips, so dismissing one lets the next appear
    /// on a later render. The method completes synchronously with true.
    /// </summary>
    private static ValueTask<bool> CreateOutOfBoxExperience(ProGet.Feeds.Feed feed, IList<ISimpleControl> controls)
    {
        // Builds a checklist of the tips that apply, joined by arrows, each prefixed with a
        // checked box when its flag is set. For example, with vulnerabilities and licenses enabled
        // and only the vulnerability tip dismissed, it yields ☑ Vulnerability Blocking → ☐
        // Policies & Blocking.
        string getProgress()
        {
            var tips = new List<string>();

            if (feed.SupportsVulnerabilities && feed.FeedConfig.VulnerabilitiesEnabled)
            {
                tips.Add($"{chk(feed.HideFeedTips.HasFlag(FeedTips.VulnerabilityReview))} Vulnerability Blocking");
            }

            if (feed.SupportsLicenses && feed.FeedConfig.LicensesEnabled)
            {
                tips.Add($"{chk(feed.HideFeedTips.HasFlag(FeedTips.LicenseRestrictions))} Policies & Blocking");
            }

            if (feed.IsDevFeedType && feed.FeedConfig.UseWithProjects)
            {
                tips.Add($"{chk(feed.HideFeedTips.HasFlag(FeedTips.WireIntoCICDPipeline))} Software Component Analysis");
            }
            return string.Join(" → ", tips);
        }
        // Labels the dismiss button Next Tip when the feature of a later tip applies to the feed,
        // and Close Tip otherwise. It checks whether the later feature applies, not whether that
        // tip's flag is set.
        string getNextTipText(FeedTips currentTip)
        {
            if (currentTip == FeedTips.VulnerabilityReview)
            {
                if ((feed.SupportsLicenses && feed.FeedConfig.LicensesEnabled) || (feed.IsDevFeedType && feed.FeedConfig.UseWithProjects))
                {
                    return "Next Tip";
                }
                else
                {
                    return "Close Tip";
                }
            }
            else if (currentTip == FeedTips.LicenseRestrictions)
            {
                if (feed.IsDevFeedType && feed.FeedConfig.UseWithProjects)
                {
                    return "Next Tip";
                }
                else
                {
                    return "Close Tip";
                }
            }
            else
            {
                return "Close Tip";
            }
        }
        string chk(bool b)
        {
            return b ? "☑" : "☐";
        }
        // The vulnerability tip's button calls SetTipFlag with the feed id and the
        // VulnerabilityReview flag as ints, and its progress line is rendered through LiteralHtml.
        if (feed.SupportsVulnerabilities && feed.FeedConfig.VulnerabilitiesEnabled && !feed.HideFeedTips.HasFlag(FeedTips.VulnerabilityReview))
        {
            controls.Add(
                new ContentContainer(
                    new CuteInfoBox(
                        $"Open-source {feed.FeedType} {feed.PackageTypeName}s Have Security Vulnerabilities",
                        null,
                        "no-good.svg",
                        [
                            $"ProGet can automatically scan third-party open-source {feed.PackageTypeName}s for vulnerabilities, allowing you to assess the risk they may pose. This allows you to not only block {feed.PackageTypeName}s that you deem too risky for use, but also determine which of your ",
                            PrivobexDocsLink.ScaOverview("Projects and Releases"),
                            " are affected by security vulnerabilities. You can also warn users about security vulnerabilities and receive alerts when new vulnerabilities are discovered.",
                            new P(new LiteralHtml(getProgress(), false)) { Class = "progress" },
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(new Span("Navigate to Reporting & SCA -> Vulnerabilities and review unassessed vulnerabilities") { Class = "todo action" }),
                                new ActionButtonLink(ActionHandlerDirective.Create<int, int>(SetTipFlag, feed.FeedId, (int)FeedTips.VulnerabilityReview), getNextTipText(FeedTips.VulnerabilityReview))
                                {
                                    // RefreshOnClose is set so the page is redrawn after the flag
                                    // is recorded.
                                    RefreshOnClose = true,
                                    Solid = true,
                                    Color = ButtonColor.Accent
                                }
                            )
                        ]
                    )
                    {
                        BoxType = InfoBoxType.Information
                    }
                )
            );
        }
        else if (feed.SupportsLicenses && feed.FeedConfig.LicensesEnabled && !feed.HideFeedTips.HasFlag(FeedTips.LicenseRestrictions))
        {
            // True when any of this feed's own policies has at least one license rule. This drives
            // the heading wording, the action text, and whether the box is Information or Warning.
            var feedSpecificLicensePolicies = PolicyMan.GetFeedPolicies(feed.FeedId).Any(p => p.LicenseRules.Count > 0);

            controls.Add(
                new ContentContainer(
                    new CuteInfoBox(
                        $"{feed.FeedType} {feed.PackageTypeName}s with inappropriate licenses are {(feedSpecificLicensePolicies ? string.Empty : "not ")}restricted",
                        null,
                        "no-license-rules.svg",
                        [
                            $"Feeds typically use two sets of rules (global- and feed-level) to determine whether {feed.PackageTypeName}s are compliant, noncompliant, or neither (i.e. \"warn\"). Rules created at the feed-level will override global rules, which means you can combine rules to say, for example, \"GPL 3 licenses are noncompliant, except in this feed.\"",
                            new P(new LiteralHtml(getProgress(), false)) { Class = "progress" },
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new Span($"Navigate to Feeds -> Manage Feed -> Policies & Blocking and {(feedSpecificLicensePolicies ? "review license blocking" : "configure license blocking")}")
                                    {
                                        Class = "todo action"
                                    }
                                ),
                                new ActionButtonLink(ActionHandlerDirective.Create<int, int>(SetTipFlag, feed.FeedId, (int)FeedTips.LicenseRestrictions), getNextTipText(FeedTips.LicenseRestrictions))
                                {
                                    RefreshOnClose = true,
                                    Solid = true,
                                    Color = ButtonColor.Accent
                                }
                            )
                        ]
                    )
                    {
                        BoxType = feedSpecificLicensePolicies ? InfoBoxType.Information : InfoBoxType.Warning
                    }
                )
            );
        }
        else if (feed.IsDevFeedType && feed.FeedConfig.UseWithProjects && !feed.HideFeedTips.HasFlag(FeedTips.WireIntoCICDPipeline))
        {
            // Shown only for dev feed types configured for projects. Being the last tip, its
            // button always reads Close Tip.
            controls.Add(
                new ContentContainer(
                    new CuteInfoBox("Next Step: Integrate Into Your CI/CD Pipeline",
                    $"Software Composition Analysis is done by integrating ProGet into your CI/CD pipeline, where it will generate Builds for your Projects.  With Projects and Builds in ProGet, you can track the open source and third-party components ({feed.PackageTypeName}s) your organization uses and apply Policies & Compliance Rules to identify vulnerabilities, unwanted license, etc..", "package-approval.svg", [
                            new P(new LiteralHtml(getProgress(), false)) { Class = "progress" },
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new Span("Navigate to Reporting & SCA -> Projects")
                                    {
                                        Class = "todo action"
                                    }
                                ),
                                new ActionButtonLink(ActionHandlerDirective.Create<int, int>(SetTipFlag, feed.FeedId, (int)FeedTips.WireIntoCICDPipeline), getNextTipText(FeedTips.WireIntoCICDPipeline))
                                {
                                    RefreshOnClose = true,
                                    Solid = true,
                                    Color = ButtonColor.Accent
                                }
                            )])
                            )
                 );
        }
        // Nothing above awaits, so the result is returned as an already-completed ValueTask.
        return ValueTask.FromResult(true);
    }

    /// <summary>
    /// AJAX endpoint behind the tip buttons. It validates the ManageFeed privilege for the given
    /// feed id, loads the feed, casts the int directly to FeedTips and records that flag; the feed
    /// is disposed afterwards.
    /// </summary>
    [AjaxMethod]
    public static void SetTipFlag(int feedId, int feedTips)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

        using var feed = ProGet.Feeds.Feed.GetFeed(feedId);
        feed.SetTipFlag((FeedTips)feedTips);
    }

    /// <summary>
    /// Adds the page stylesheet, plus the dark-mode stylesheet when IsDarkModeEnabled is true.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/packages/listpackagespage.cs.css"));
        if (IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/packages/listpackagespage.cs.darkmode.css"));
        }
    }
}
