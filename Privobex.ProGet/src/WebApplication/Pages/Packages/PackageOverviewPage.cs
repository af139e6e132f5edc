/*
 * Builds the overview page for one package version. It sets the title, then adds a fixed series of
 * sections: symbols notice, compliance summary, quirky-version alert, remote-metadata warning,
 * usage instructions, description, Conan revisions, README and file list. Each section builder
 * looks at the feed type and package state and returns null or an empty control when it doesn't
 * apply, so that section renders nothing. The compliance box runs the package analyzer once and
 * hands the full report to per-criterion helpers. Each helper picks its matching issue from the
 * report and uses that issue's result as the CSS class and its text as the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages;

/// <summary>
/// Viewing this page requires the ViewPackageDetails secured task.
/// </summary>
[SecuredTaskRequired(ProGetSecuredTask.ViewPackageDetails)]
internal class PackageOverviewPage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-overview";

    /// <summary>
    /// Both overloads delegate to the base's generic URL builder with this page type; the string
    /// overload is what the repackage postback uses to redirect to the new version.
    /// </summary>
    public static string BuildUrl(FeedId feedId, PackageVersionId purl)
    {
        return BuildPackageUrl<PackageOverviewPage>(feedId, purl);
    }
    public static string BuildUrl(FeedId feedId, string? group, string name, string version)
    {
        return BuildPackageUrl<PackageOverviewPage>(feedId, group, name, version);
    }

    /// <summary>
    /// Arguments are evaluated left to right, so each awaited section finishes before the next
    /// builder runs, and the sections appear in exactly this order.
    /// </summary>
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Package.DisplayName} {this.Package.Version}";

        content.Controls.Add(
            this.AddSymbolsInfo(),
            await this.AddComplianceInfoAsync(),
            this.AddMigrationAlert(),
            this.AddRemoteMetadataWarning(),
            this.AddUsageInstructions(),
            await this.AddDescriptionInfo(),
            this.AddConanRecipes(),
            await this.AddReadmeFileAsync(),
            this.AddFileList()
        );
    }

    /// <summary>
    /// Only NuGet feeds are checked. The symbol package is looked up by feed id, package name and
    /// the version's normalized unique string, and no box is shown when the lookup returns null.
    /// </summary>
    private InfoBox? AddSymbolsInfo()
    {
        if (this.PackageFeed is NuGetFeed && DB.NuGet_GetSymbolPackage(this.PackageFeed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString()) != null)
        {
            return InfoBox.Success(
                new P("This package has a NuGet symbol package (.snupkg) that has been indexed."),
                new ActionButtonContainer(
                    new ButtonLink(PackageSymbolsPage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl), "View Symbols")
                )
            );
        }

        return null;
    }

    /// <summary>
    /// An explicit AllowOverride of either value skips the known-malicious check. Without an
    /// override, a listed package gets only the error box and no compliance analysis is run.
    /// </summary>
    private async Task<SimplePageControl> AddComplianceInfoAsync()
    {
        if (!this.Package.AllowOverride.HasValue && MaliciousPackageMan.IsKnownMaliciousPackage(this.Package.PUrl))
        {
            return InfoBox.Error(
                new H2("⛔ Known Malicious Package"),
                new P("This package is listed as containing malicious code and may not be downloaded.")
            );
        }

        // Sorting descending on the boolean puts non-local entries first, so a non-local entry is
        // analyzed whenever one exists, otherwise a local one. First throws when Packages is
        // empty.
        var package = this.Packages.OrderByDescending(p => p.PackageState != FeedPackageState.Local).First();

        var analyzer = new PackageAnalyzer();
        // The report is cast to the Full type because every criterion helper below takes that
        // type; any other report type would throw an InvalidCastException here.
        var anal = (PackageAnalysisReport.Full)await analyzer.AnalyzeAsync(this.PackageFeed, package, true, this.PackageFeed.GetLatestPatchVersion, this.Context.CancellationToken);
        // Each known result maps to a title, icon and box type. Any other value falls to the last
        // arm, which prints the raw result name and uses the error style.
        var (title, icon, box) = anal.Result switch
        {
            ComplianceAnalysisResult.Compliant => ("Package is Compliant: All Policy Rules Met", "welcome.svg", InfoBoxType.Success),
            ComplianceAnalysisResult.Warn => ("Package is Compliant with Warnings", "no-good.svg", InfoBoxType.Warning),
            ComplianceAnalysisResult.Noncompliant => ("Package is Noncompliant: Policy Rules Violated", "severe-vulnerabilities.svg", InfoBoxType.Error),
            _ => ($"Package Analysis is \"{anal.Result}\"", "severe-vulnerabilities.svg", InfoBoxType.Error),
        };
        // Each criterion gets its own div inside the "compliance-status" container. The
        // newer-patch and status helpers return empty controls when they have nothing to report.
        var container = new CuteInfoBox(
            title,
            new SimplePageControl(
                new Div(
                    new Div(this.AddLicenseInfo(anal)),
                    new Div(this.AddVulnInfo(anal)),
                    new Div(this.AddDeprecatedInfo(anal)),
                    new Div(this.AddListedInfo(anal)),
                    new Div(this.AddPublishDateInfo(anal)),
                    new Div(this.AddAgeInfo(anal)),
                    new Div(AddNewerPatchInfo(anal)),
                    new Div(this.AddStatusInfo(anal))
                ) { Class = "compliance-status" }
            ),
            icon
        )
        {
            BoxType = box,
        };

        return container;
    }

    /// <summary>
    /// Only Terraform, NuGet and Helm feeds can produce a README; every other feed type, and every
    /// case with no README found, returns null.
    /// </summary>
    private async Task<TitledContainer?> AddReadmeFileAsync()
    {
        if (this.PackageFeed is TerraformFeed)
        {
            // This cast throws if a Terraform feed's package does not implement ITerraformModule.
            var module = (ITerraformModule)this.Package;
            if (module.Readme != null)
                return new TitledContainer("README", new P(new MarkdownTextElement(module.Readme.Text)));
        }
        else if (this.PackageFeed is NuGetFeed or HelmFeed)
        {
            // Remote packages are skipped because the README has to be read from the package
            // contents.
            if (this.Package.PackageState != FeedPackageState.Remote)
            {
                // Helm charts keep the README under a folder named after the chart, e.g. a chart
                // named "nginx" gives "nginx/README.md"; NuGet uses "README.md" at the root.
                var readmePath = this.PackageFeed is HelmFeed ? this.Package.PUrl.Name.Name + "/README.md" : "README.md";

                // Any failure while reading is shown as an error inside the README section, with
                // the path and exception message, instead of failing the whole page.
                try
                {
                    using var file = await this.PackageFeed.GetFileWithinPackageAsync(this.Package.PUrl, readmePath, this.Context.CancellationToken);
                    if (file != null)
                    {
                        // The whole file is read into memory and rendered as Markdown; the stream
                        // and reader are disposed before the container is returned.
                        using (var stream = file.Open())
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            return new TitledContainer("README", new P(new MarkdownTextElement(reader.ReadToEnd())));
                        }
                    }
                }
                catch (Exception ex)
                {
                    return new TitledContainer("README", InfoBox.Error("Unable to display " + readmePath + ": " + ex.Message));
                }
            }
        }

        return null;
    }

    public PackageOverviewPage()
    {
    }

    protected override void AddSideBySideResources()
    {
        // Loads the stylesheet that belongs to this page.
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packageoverviewpage.cs.css"));
    }

    /// <summary>
    /// Two paths. When the analysis found no license, the declared license gets a modal link for
    /// registering it. When licenses were found, each distinct one is listed. The issue used for
    /// styling depends on which path ran.
    /// </summary>
    private Element AddLicenseInfo(PackageAnalysisReport.Full anal)
    {
        var span = new SimpleHtml.Span("License: ");

        PackageComplianceIssue? issue;
        if (anal.FoundLicenses.Count == 0)
        {
            switch (this.Package.LicenseDeclaration)
            {
                case PackageLicenseDeclaration.Url url:
                    span.Controls.Add(new A(AddLicenseUrlPage.BuildUrl(this.FeedData.Feed_Id, this.PUrl, url.LicenseUrl), "Unknown URL").ToModalLink());
                    break;
                case PackageLicenseDeclaration.File file:
                    span.Controls.Add(new A(AddLicenseFilePage.BuildUrl(this.FeedData.Feed_Id, this.PUrl, file.FileName), "Unknown File").ToModalLink());
                    break;
                case PackageLicenseDeclaration.Spdx spdx:
                    span.Controls.Add(new A(AddLicenseSpdxPage.BuildUrl(this.FeedData.Feed_Id, this.PUrl, spdx.SpdxCodes[0]), "Unknown SPDX (" + string.Join(", ", spdx.SpdxCodes) + ")").ToModalLink());
                    break;
                case PackageLicenseDeclaration.None:
                    span.Controls.Add(new A(AddLicensePurlPage.BuildUrl(this.FeedData.Feed_Id, this.PUrl), "None Specified").ToModalLink());
                    break;
            }
            issue = anal.Issues.OfType<PackageComplianceIssue.UndectableLicense>().FirstOrDefault();
        }
        else
        {
            // ToHashSet drops duplicate definitions, so a license found in several places appears
            // once.
            foreach (var license in anal.FoundLicenses.Select(l => l.Definition).ToHashSet())
            {
                // A license with at least one file hash links to a popup of its first file;
                // otherwise only its code is shown as plain text.
                var hash = license.FileHashes.FirstOrDefault()?.ToByteArray();
                object licenseControl = hash == null
                    ? license.Code
                    : new PopupHyperlink(ViewLicenseFilePage.BuildUrl(hash), license.Code);

                span.Controls.Add(licenseControl, " ");
            }
            issue = anal.Issues.OfType<PackageComplianceIssue.UnacceptableLicense>().FirstOrDefault();
        }

        // With no matching issue the tooltip is null and the class falls back to "Compliant";
        // otherwise the class is the issue's result name, e.g. "Warn".
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();
        return span;
    }

    /// <summary>
    /// The label always links to the vulnerabilities page; only the wording and styling change.
    /// </summary>
    private SimplePageControl AddVulnInfo(PackageAnalysisReport.Full anal)
    {
        var span = new SimpleHtml.Span("Vulnerabilities: ");

        PackageComplianceIssue.Vulnerability? issue;
        string toString;
        if (anal.Vulnerabilities.Count == 0)
        {
            toString = "None";
            issue = null;
        }
        else
        {
            // The risk wording comes from the first Vulnerability issue's result: none or
            // Compliant gives "Low Risk", Warn gives "Moderate Risk", and any other result gives
            // "High Risk".
            issue = anal.Issues.OfType<PackageComplianceIssue.Vulnerability>().FirstOrDefault();
            toString = issue?.Result switch
            {
                null or ComplianceAnalysisResult.Compliant => "Low Risk",
                ComplianceAnalysisResult.Warn => "Moderate Risk",
                _ => "High Risk",
            };
        }
        span.Controls.Add(new A(PackageVulnerabilitiesPage.BuildUrl(FeedData.Feed_Id, this.Package.PUrl), toString));
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();

        return span;
    }

    private SimplePageControl AddDeprecatedInfo(PackageAnalysisReport.Full anal)
    {
        // A deprecated package shows its deprecation reason as a tooltip, or generic explanatory
        // text when no reason is set.
        var span = this.Package.Deprecated
            ? new SimpleHtml.Span(new AhToolTip("Deprecated", this.Package.DeprecationReason ?? "Deprecated means that package consumers will be warned if they have this package version installed / used in their projects."))
            : new SimpleHtml.Span("Not Deprecated");

        var issue = anal.Issues.OfType<PackageComplianceIssue.Deprecated>().FirstOrDefault();
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();

        return span;
    }


    private SimplePageControl AddListedInfo(PackageAnalysisReport.Full anal)
    {
        // Listed packages read "Not Unlisted"; unlisted ones get an explanatory tooltip. The
        // styling still comes from the Unlisted issue, if any.
        var span = this.Package.Listed
            ? new SimpleHtml.Span("Not Unlisted")
            : new SimpleHtml.Span(new AhToolTip("Unlisted", "This package may have reduced visibility in some search results, particularly when using third-party tools the use the API Endpoint. "));

        var issue = anal.Issues.OfType<PackageComplianceIssue.Unlisted>().FirstOrDefault();
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();

        return span;
    }

    private SimplePageControl AddPublishDateInfo(PackageAnalysisReport.Full anal)
    {
        // Falls back to " Unknown" when the date formatter returns null.
        var span = new SimpleHtml.Span("Published ", WUtil.FormatUtcDateTime(Package.Published, DateTimeFormat.DateOnly)??" Unknown");

        var issue = anal.Issues.OfType<PackageComplianceIssue.PublishDate>().FirstOrDefault();
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();

        return span;
    }

    /// <summary>
    /// Shares the PublishDate issue with AddPublishDateInfo, so the publish date and age always get
    /// the same styling.
    /// </summary>
    private SimplePageControl AddAgeInfo(PackageAnalysisReport.Full anal)
    {
        // Subtracting a nullable Published gives a nullable TimeSpan, which has no value when the
        // publish date is unknown.
        var publishedAgo = DateTime.UtcNow - this.Package.Published;
        string friendlyAge;
        if (publishedAgo.HasValue)
        {
            if (publishedAgo.Value.TotalDays < 365)
            {
                friendlyAge = "Less than 1 Year";
            }
            else
            {
                // Years are days divided by 365 with one decimal place, e.g. 800 days gives
                // 2.19..., shown as "2.2 Years".
                friendlyAge = (publishedAgo.Value.TotalDays / 365).ToString("0.0") + " Years";
            }
        }
        else
        {
            friendlyAge = "Unknown";
        }

        var span = new SimpleHtml.Span("Age is " + friendlyAge);

        var issue = anal.Issues.OfType<PackageComplianceIssue.PublishDate>().FirstOrDefault();
        span.Title = issue?.ToString();
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();

        return span;
    }

    /// <summary>
    /// Returns an empty control when there is no NewerPatch issue, so the line appears only when a
    /// newer patch was reported.
    /// </summary>
    private static SimplePageControl AddNewerPatchInfo(PackageAnalysisReport.Full anal)
    {
        var issue = anal.Issues.OfType<PackageComplianceIssue.NewerPatch>().FirstOrDefault();
        if (issue == null)
            return [];

        var span = new SimpleHtml.Span("Not Latest Patch Version") { Title = issue?.ToString() };
        span.Class = issue?.Result.ToString() ?? ComplianceAnalysisResult.Compliant.ToString();
        return span;
    }

    private SimplePageControl AddStatusInfo(PackageAnalysisReport.Full anal)
    {
        // Nothing is shown when there is no override and the package is either below Noncompliant
        // or noncompliant downloads are allowed. The feed setting is used when present, otherwise
        // the global setting. The "<" relies on the numeric order of ComplianceAnalysisResult. Any
        // override, even true, makes this false, so overrides always show a message.
        bool allowed = this.Package.AllowOverride == null && (anal.Result < ComplianceAnalysisResult.Noncompliant || (this.PackageFeed.Data.AllowNoncompliant_Indicator ?? ProGetConfig.Feeds.AllowNoncompliantDownloads));
        if (allowed)
            return [];

        // An override of true reads "Always Allowed". An override of false reads "Always Blocked".
        // No override reads "Blocked". On free, edge-node or invalid licensing, "Blocked" is
        // struck through and followed by "Allowed".
        var b = this.Package.AllowOverride == true
            ? new B("Package Download is Always Allowed ") { Class = nameof(ComplianceAnalysisResult.Warn) }
            : new B("Package Download is ", this.Package.AllowOverride == false ? "Always " : "", new LiteralHtml(LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? "<s>Blocked</s> Allowed " : "Blocked ")) { Class = nameof(ComplianceAnalysisResult.Noncompliant) };

        // An override explains itself through the status link. Without one, the feed wording is
        // used only when the feed indicator is true, and the global wording otherwise.
        var block = this.Package.AllowOverride switch
        {
            not null => new SimplePageControl("due to the Package Status. You can change the blocking rules for this specific version by  ", this.GetStatusPageLink(), "."),
            _ => this.PackageFeed.Data.AllowNoncompliant_Indicator == true
                ? new SimplePageControl("because this feed has been configured to block noncompliant packages.")
                : new SimplePageControl("because ProGet has been globally configured to block noncompliant packages."),
        };
        // The free-edition note is always added but is visible only when the licensing check
        // reports free, edge-node or invalid.
        return new Div(
            new P(
                b,
                block
            ),
            new P(new I("Downloading blocking is not available in ProGet Free edition. You can configure rules to see how download blocking would work, but packages can still be downloaded and used. On paid editions, downloading would result in an error.")) { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid }
        );
    }

    /// <summary>
    /// A package that is not local gets plain text telling the user to pull it first. A local one
    /// gets a modal link to the status page, wrapped by ToSecuredLink for the ManageFeeds task on
    /// this feed.
    /// </summary>
    private object? GetStatusPageLink()
    {
        return this.Package.PackageState != FeedPackageState.Local
            ? new SimplePageControl("first pulling the package, and then setting the package status")
            : new A(SetPackageStatusPage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl), "setting the package status").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageFeeds, feedId: this.PackageFeed.FeedId, visible: false);
    }

    /// <summary>
    /// Applies only to NuGet versions with one or two dot-separated parts; other feeds and versions
    /// with three or more parts get an empty control.
    /// </summary>
    private SimplePageControl AddMigrationAlert()
    {
        if (this.PackageFeed.FeedType != FeedType.NuGet || this.PackageVersion.Split(".").Length >= 3)
            return [];

        // Repackaging needs both DeletePackage and UploadPackage on this feed. Users with both see
        // the button, and everyone else sees the missing-privileges paragraph.
        var hasWriteAccess = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, this.PackageFeed.FeedId) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UploadPackage, this.PackageFeed.FeedId);

        // Pads the version to three parts, e.g. "1" becomes "1.0.0" and "1.2" becomes "1.2.0".
        var nonQuirkyVersion = this.PackageVersion + (this.PackageVersion.Split(".").Length == 1 ? ".0.0" : ".0");
        return InfoBox.Warning(
            new H2($"{this.Package.Name} {this.Package.Version} uses Quirky Version Number"),
            new P(
                $"This is a really old package (pre 2016) and uses a version number that neither ProGet nor NuGet fully supports. It will mostly work, but you'll likely see this version listed multiple times when using a connector. See the ",
                PrivobexDocsLink.QuirkyNuGetVersion("Quirky Version Numbers"),
                " documentation to learn more."
            ),
            new P(
                "ProGet can fix this package for you by repackaging it to ",
                new Element("code", this.PackageName + " " + nonQuirkyVersion),
                " and then deleting this quirky version."
            ),
            new P("However, you do not have DeletePackage and AddPackage privileges for this feed.")
            {
                Visible = !hasWriteAccess
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Repackage to " + this.PackageName + " " + nonQuirkyVersion, async () =>
                {
                    // The postback gets a fresh feed instance by id and casts it to NuGetFeed. The
                    // finally block disposes it whether repackaging succeeds or throws.
                    var nugetFeed = (NuGetFeed)Feed.GetFeed(this.PackageFeed.FeedId);
                    try
                    {
                        // The same feed is passed as the repackage target, so the new version
                        // lands beside the quirky one.
                        IRepackageFeed repackageFeed = nugetFeed;
                        await repackageFeed.RepackageAsync(this.Package.PUrl, nonQuirkyVersion, repackageFeed, WebUserContext.UserInfo?.Name, "Converted from quirky version", this.Context.CancellationToken);
                        // The delete runs only after repackaging returns, and with
                        // CancellationToken.None, so cancelling the request cannot stop the delete
                        // once the new version exists.
                        await nugetFeed.DeletePackageAsync(this.Package.PUrl, cancellationToken: CancellationToken.None);

                        // Redirects to the overview of the new version, with no group.
                        this.Context.Response.Redirect(BuildUrl(this.PackageFeed.FeedId, null, this.PackageName, nonQuirkyVersion));
                    }
                    finally
                    {
                        nugetFeed?.Dispose();
                    }
                })
                {
                    Visible = hasWriteAccess,
                }
            )
        );
    }
    private SimplePageControl AddRemoteMetadataWarning()
    {
        // Shown only for PyPI packages that are remote and have a null Description.
        if (this.PackageFeed is not PypiFeed || this.Package.PackageState != FeedPackageState.Remote || this.Package.Description != null)
            return [];

        return InfoBox.Info(
            new H2("Limited Remote Package Information"),
            new P("This package is from a remote connector that does not appear to return the full set of metadata such as the Description. \nYou can still browse a minimal set of information and download it, but you will need to pull \nthe package to ProGet to see more details.")
        );
    }
    private SimplePageControl AddUsageInstructions()
    {
        // Instructions whose Id is in the feed's hidden-names list are dropped; a null list hides
        // nothing.
        var instructions = FeedWebAss.GetInstallInstructionsForPackage(this.PackageFeed, this.Package)
            .Where(i => !(this.PackageFeed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) ?? false))
            .ToList();

        // One instruction gets a titled box headed by its own name. Several get tabs, each with
        // its own help link. None gives an empty control.
        if (instructions.Count == 1)
        {
            return new TitledContainer(
                new TitledContainerHeading(instructions[0].Name, new A(Pages.Feeds.FeedUsageInstructionsPage.BuildUrl(this.PackageFeed.FeedId), "configuration help").ToModalLink()),
                new UsageInstruction(instructions[0].Instruction)
            );
        }
        else if (instructions.Count > 0)
        {
            return new TitledContainer(
                "Usage Instructions",
                new TabbedContainer(
                    instructions.Select(ii => new TabbedContent(
                        ii.Name,
                        new Div(new A(Pages.Feeds.FeedUsageInstructionsPage.BuildUrl(this.PackageFeed.FeedId), "configuration help")) { Style = "float: right" }.ToModalLink(),
                        new UsageInstruction(ii.Instruction)
                    ))
                )
            );
        }

        return [];
    }

    /// <summary>
    /// A null description omits the section entirely.
    /// </summary>
    private async Task<TitledContainer?> AddDescriptionInfo()
    {
        var description = await this.Package.GetDescriptionAsync(this.Context.CancellationToken);
        if (description is null)
            return null;

        // Markdown is rendered as Markdown, PreserveLinebreaks keeps line breaks through the
        // pre-line CSS rule, and Html and every other format go into the paragraph as the raw
        // text.
        if (description.Format == TextFormat.Markdown)
            return new TitledContainer("Description", new P(new MarkdownTextElement(description.Text)));
        else if (description.Format == TextFormat.Html)
            return new TitledContainer("Description", new P(description.Text));
        else if (description.Format == TextFormat.PreserveLinebreaks)
            return new TitledContainer("Description", new P(description.Text) { Style = "white-space: pre-line" });
        
        return new TitledContainer("Description", new P(description.Text));
    }

    private TitledContainer? AddFileList()
    {
        // Shown only when the feed holds several packages per version and is set to list files on
        // the overview.
        if (!this.PackageFeed.HasMultiplePackagesPerVersion || !this.PackageFeed.ShowFileListInOverview)
            return null;

        A? addLink = null;
        // Only local packages in Maven2 feeds get an "add file" link in the heading.
        if (this.Package.PackageState == FeedPackageState.Local && this.PackageFeed is Maven2Feed)
        {
            addLink = new A(Localization.FeedUrlProvider.Maven.AddFile)
            {
                Href = UploadMaven2ArtifactFilePage.BuildUrl(this.PackageFeed.FeedId, this.Package)
            };
        }

        // Each entry in Packages becomes one row.
        return new TitledContainer(
            addLink != null ? new TitledContainerHeading("Files", addLink.ToModalLink()) : new TitledContainerHeading("Files"),
            new AhTable(
                new AhTableHeaderRow("Name", "Size", "Published", ""),
                this.Packages.Select(AddRow)
            )
        );
    }

    /// <summary>
    /// Builds one file row: a download link, the size, the publish time and an optional delete
    /// button.
    /// </summary>
    private AhTableRow AddRow(IPackageMetadata file)
    {
        // The download link is the feed's relative API URL joined with the file's download URL,
        // and the text falls back to Name when FileName is null. The remote icon shows for Cached
        // and Remote files.
        var link = new SimplePageControl(
            new A(this.PackageFeed.RelativeFeedApiUrl + file.DownloadUrl, file.FileName ?? file.Name),
            new Img("/Resources/Images/Icons/package-remote.30.png", "Remote File")
            {
                Visible = file.PackageState is FeedPackageState.Cached or FeedPackageState.Remote,
                Style = "vertical-align: bottom; height: 15px; padding-left: 4px;"
            }
        );

        Element? buttons = null;
        // A delete button appears only when the file isn't remote, the user may delete packages on
        // this feed, and the file has a PUrl Id, which the delete URL needs.
        if (file.PackageState != FeedPackageState.Remote && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, this.PackageFeed.FeedId) && file.PUrl.Id != null)
            buttons = new ActionButtonContainer(new SmallDeleteButton(DeletePackageFilePage.BuildUrl(this.PackageFeed.FeedId, file.PUrl.Id.Value, file.Name)));
        
        return new AhTableRow(
            link,
            file.Size.HasValue ? WUtil.FormatSize(file.Size.GetValueOrDefault()) : string.Empty,
            WUtil.FormatUtcDateTime(file.Published, DateTimeFormat.Full) ?? string.Empty,
            buttons
        );
    }

    /// <summary>
    /// Lists Conan recipe revisions; every other feed type gets no section.
    /// </summary>
    private TitledContainer? AddConanRecipes()
    {
        if (this.PackageFeed is not ConanFeed)
        {
            return null;
        }

        // Keeps entries whose "pid" qualifier is null or empty and groups them by their "rrev"
        // qualifier. Each revision takes the latest publish date in its group, and revisions are
        // sorted newest first.
        var revisions = this.Packages
            .Where(p => string.IsNullOrEmpty(p.PUrl.Qualifier["pid"]))
            .GroupBy(p => p.PUrl.Qualifier["rrev"])
            .Select(g => new
            {
                Revision = g.Key,
                PublishDate = g.Max(p => p.Published),
            })
            .OrderByDescending(r => r.PublishDate)
            .ToList();

        AhTable table = new();

        // Each revision links to its Conan packages page. Sorting newest first means only the
        // first row gets the "(latest)" marker.
        for (int i = 0; i < revisions.Count; i++)
        {
            table.AddRow(
                new SimpleHtml.A(ConanPackagesPage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl, revisions[i].Revision), revisions[i].Revision),
                new AhTableCell(WUtil.FormatUtcDateTime(revisions[i].PublishDate, DateTimeFormat.Full), new SimpleHtml.B(" (latest)") { Visible = (i == 0) }) { Style = "text-align: right;" }
            );
        }

        return new TitledContainer(
                "Revisions",
                table
            );
    }
}
