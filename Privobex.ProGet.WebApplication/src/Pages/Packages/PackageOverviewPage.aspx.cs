/*
 * Renders the overview page for one package version, shown only to users allowed to view packages.
 * AddContentControlsAsync builds the page top to bottom: a symbol-package notice for NuGet, then
 * three status banners, then install instructions, the description, a README or Conan revision
 * table, and a table of files. CreatePackageStatusInfoAsync picks at most one banner by a fixed
 * priority: explicit block, missing license, policy block, policy warning, vulnerabilities,
 * deprecated or unlisted, then a success summary. Every helper returns an empty control when it
 * has nothing to show, so the caller can add each result without checking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.ProGet.Builds;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Extensibility.FeedSources;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.PyPackages;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.Helpers;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Licenses;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Packages.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Restructuring;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal class PackageOverviewPage : PackagePageBase
{
    /// <summary>
    /// Lists Conan release revisions, newest first. It keeps only entries whose purl "pid"
    /// qualifier is empty, groups them by the "rrev" qualifier, and gives each revision the latest
    /// Published time in its group. For example, if revision A has entries published at t1 and t3
    /// and revision B one at t2, with t3 later than t2, then A comes first with t3 and gets the
    /// "(latest)" mark.
    /// </summary>
    private void AddConanRecipes(ContentContainer content)
    {
        var releaseRevisionDates = Package.StandardCanonicalPackages
            .Where(p => string.IsNullOrEmpty(p.PUrl.Qualifier["pid"]))
            .GroupBy(p => p.PUrl.Qualifier["rrev"])
            .Select(g => (releaseRevision: g.Key, published: g.Max(p => p.Published)))
            .OrderByDescending(r => r.published)
            .ToList();

        var table = new AhTable();

        // The index drives the "(latest)" label, which is visible only on row 0. That row is the
        // most recent revision because of the descending sort above.
        for (int i = 0; i < releaseRevisionDates.Count; i++)
        {
            table.AddRow(
                new A(ConanPackagesPage.BuildUrl(Feed.FeedId, Package.Id, releaseRevisionDates[i].releaseRevision), releaseRevisionDates[i].releaseRevision),
                new AhTableCell(WUtil.FormatUtcDateTime(releaseRevisionDates[i].published, DateTimeFormat.Full), new B(" (latest)") { Visible = i == 0}) { Style = "text-align: right;" }
            );
        }
        // The Revisions container is added even when no revision qualifies, and then it holds an
        // empty table.
        content.Controls.Add(new TitledContainer("Revisions", table));
    }
    protected override string WhiteLabelClasses => "package-overview";
    public static string BuildUrl(FeedId feedId, ProGet.Feeds.BrowsablePackageId package) => BuildPackageUrl<PackageOverviewPage>(feedId, package);
    /// <summary>
    /// The feed is cast to IBrowsablePackageFeed so it can parse the version string. A feed that
    /// does not implement that interface throws InvalidCastException here.
    /// </summary>
    public static string BuildUrl(ProGet.Feeds.Feed feed, string group, string name, string version) => BuildUrl(feed.FeedId, new BrowsablePackageId(group, name, ((IBrowsablePackageFeed)feed).ParseVersion(version)));
    /// <summary>
    /// Builds "/feeds/{feed}/{group/}{name}{/version}". For example, feed "internal", a null group,
    /// name "My Pkg" and version "1.0" give "/feeds/internal/My%20Pkg/1.0". A whitespace-only group
    /// is left out. The version is left out only when it is null or empty.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string group, string name, string version)
    {
        var sb = new StringBuilder();
        sb.Append("/feeds/");
        sb.Append(Uri.EscapeDataString(feedId.Name));
        sb.Append('/');
        if (!string.IsNullOrWhiteSpace(group))
        {
            // The group uses EscapeUriString, which leaves '/' as it is, so a group with slashes
            // stays as several path segments. The name and version use EscapeDataString, which
            // encodes '/'.
            sb.Append(Uri.EscapeUriString(group));
            sb.Append('/');
        }
        sb.Append(Uri.EscapeDataString(name));
        if (!string.IsNullOrEmpty(version))
        {
            sb.Append('/');
            sb.Append(Uri.EscapeDataString(version));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first banner that applies and stops there, so a higher-priority condition hides
    /// every later one. If nothing applies, the method falls through to an empty control at the
    /// end.
    /// </summary>
    private async Task<SimplePageControl> CreatePackageStatusInfoAsync()
    {
        // AllowIndicator is a nullable flag. Only an explicit false counts as a per-version block
        // here, and null means no package-level override.
        if (Package.AllowIndicator == false)
        {
            // On free, edge-node or invalid licensing, blocking is not enforced. In that case the
            // header strikes through "Blocked", adds "Allowed", and makes the explanatory
            // paragraph visible.
            return new CuteInfoBox(
                LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    ? new H2("⛔ Package Download is ", new Element("s", "Blocked"), " Allowed")
                    : new H2("⛔ Package Download is Blocked"),
                new SimplePageControl(
                    new P(
                        "This package has been configured to ",
                        new B("Always Block Downloads"),
                        ". You can change the blocking rules for this specific version by  ", this.CreateSetPackageStatusLink(), "."
                    ),
                    new P(
                        new I("Downloading blocking is not available in ProGet Free edition. You can configure rules to see how download blocking would work, but packages can still be downloaded and used. On paid editions, downloading would result in an error.")
                    )
                    {
                        Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    }
                ),
                "stop.svg"
            )
            {
                BoxType = InfoBoxType.Error
            };
        }

        // This list stays empty when licenses are not checked for the feed. Later, its emptiness
        // decides whether the success banner mentions licenses.
        var foundLicenses = new List<LicenseMan.FoundLicense>();
        if (Feed.SupportsLicenses && Feed.FeedConfig.LicensesEnabled) // has check because of now any feed can be configured to support licenses, some due to it being a mirrored feed and the connector not supporting licenses
        {
            // When license checking is on and no license is found, the unknown-license box is
            // returned before compliance is analysed at all.
            foundLicenses = await Package.GetFoundLicensesAsync(this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken);
            if (!foundLicenses.Any())
                return new UnknownLicenseCuteInfoBox(this.Package);
        }

        var (compliance, policyMessage) = await Package.GetComplianceAnalysisAsync(false, this.Context.CancellationToken);
        // Uses the enum's ordering, so Blocked and any result ranked above it take this branch.
        if (compliance >= ComplianceAnalysisResult.Blocked)
        {
            // The trailing period of the policy message is trimmed and then re-added, so the text
            // never ends in "..". A null message becomes ". " because null?.TrimEnd gives null and
            // concatenation treats it as empty.
            var message = new P($"Package is {compliance} ", policyMessage?.TrimEnd('.') + ". ");
            var displayOverride = false;
            // The explanation is chosen in this order: the feed-level Yes setting wins, a
            // feed-level null falls back to the global setting, then a package-level allow
            // applies, and otherwise an override link is offered. If the feed setting is
            // explicitly No, the global setting is never consulted.
            if (Package.Feed.Data.AllowNoncompliant_Indicator == YNIndicator.Yes)
            {
                message.Controls.Add(new P("However, this feed has been configured to allow noncompliant packages."));
            }
            else if (Package.Feed.Data.AllowNoncompliant_Indicator == null && ProGetConfig.Feeds.AllowNoncompliantDownloads)
            {
                message.Controls.Add(new P("However, this has been globally configured to allow noncompliant packages."));
            }
            else if (Package.AllowIndicator == true)
            {
                message.Controls.Add(
                    new P(
                        "However, this package has been configured to ",
                        new B("Always Allow Downloads"),
                        ". You can change the blocking rules for this specific version by  ",
                        this.CreateSetPackageStatusLink(),
                        "."
                    )
                );
            }
            else if (Feed is not ProGet.Feeds.Maven.MavenFeed) // maven feeds will never support fine grained policies, and they will auto DownloadOverridePermitted, so anything blocked in a maven feed is a user error
            {
                message.Controls.Add(
                    "However, you can override the blocking rules for this specific version by  ",
                    this.CreateSetPackageStatusLink(),
                    ".");
                // Only this branch sets displayOverride. The "Download Blocked" header suffix and
                // the free-edition note therefore appear only when no feed, global or package
                // setting already allows the download.
                displayOverride = true;
            }

            if (displayOverride && LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                message.Controls.Add(
                    new P(
                        new InfoBlock(InfoBlockType.Error, "Downloading blocking is not available in ProGet Free edition. You can configure rules to see how download blocking would work, but packages can still be downloaded and used. On paid editions, downloading would result in an error.") { Solid = false }
                    )
                );


            var header = new H2("⛔ Package is Noncompliant");
            if (displayOverride)
            {
                header.Controls.Add(LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? new SimplePageControl(": Download ", new Element("s", "Blocked"), " Allowed") : new SimplePageControl(": Download Blocked"));
            }

            // The message is itself a P, so it ends up wrapped in a second paragraph.
            return new CuteInfoBox(header, new SimplePageControl(new P(message)), "stop.svg")
            {
                BoxType = InfoBoxType.Error,
            };
        }
        else if(compliance == ComplianceAnalysisResult.Warn) 
        {
            // only show the fine-grained warning if there is a rule that impacts it
            if (PolicyMan.GetFeedPolicies(Feed.FeedId).Any(f => f.AssessmentTypeRules.Count > 0 || f.Exceptions.Count > 0 || !f.OtherRules.AllNull || f.LicenseRules.Count > 0))
            {
                // Reached only when some feed policy has assessment, exception, license or other
                // rules. A warn result with no such rules falls through to the vulnerability
                // checks.
                return new CuteInfoBox(
                    new H2("⚠ Warning: Use with Caution"),
                    new SimplePageControl(
                        new P(policyMessage)
                    ),
                    "ninja.svg"
                )
                {
                    BoxType = InfoBoxType.Warning
                };
            }
        }
        
        // Null means vulnerabilities were not checked. Zero means they were checked and none has
        // an assessment. The success banner further down treats these two cases differently.
        int? severeVulnerabilityCount = null;

        if (Feed.SupportsVulnerabilities && Feed.FeedConfig.VulnerabilitiesEnabled) 
        {
            var section = new SimplePageControl();
            var vulnerabilityLink = new A(PackageVulnerabilitiesPage.BuildUrl(Feed.FeedId, Package.Id), "security vulnerabilities");
            
            // The lookup key uses the package's normalized unique version string rather than the
            // raw PackageVersion route value.
            var packageVersion = new PackageVersionId(
                new PackageNameId(Package.Feed.FeedType, Package.Name, Package.Group),
                Package.Version.ToNormalizedUniqueString()
            );

            var vulnerabilities = VulnerabilityMan.GetVulnerabilitiesForPackageVersion(packageVersion).ToList();

            // Counts vulnerabilities that carry an assessment type. The success banner later
            // reports these as "assessed as non-severe".
            severeVulnerabilityCount = vulnerabilities.Count(v => v.VulnerabilityInfo.AssessmentType_Id != null);
            // A severity code of "E" or "W" triggers the severe banner, whether or not the
            // vulnerability has been assessed.
            var severeVulnerabilitiesExist = vulnerabilities.Any(v => v.VulnerabilityInfo.Severity_Code == "E" || v.VulnerabilityInfo.Severity_Code == "W");
            // True when at least one vulnerability has no assessment. For example, 3
            // vulnerabilities with 2 assessed gives 3 > 2, which shows the unassessed banner.
            var vulnerabilitiesExist = vulnerabilities.Count > severeVulnerabilityCount;

            if (severeVulnerabilitiesExist)
            {
                return new CuteInfoBox(
                    "⚠ Severe Vulnerabilities Detected",
                    new SimplePageControl(
                        new P("This package has ", new A(PackageVulnerabilitiesPage.BuildUrl(Feed.FeedId, Package.Id), "severe security vulnerabilities"), ", and should be used with extreme caution."),
                        new P("Consider assessing these vulnerabilities as not severe or configuring download blocking rules to prevent accidental use.")
                    ),
                    "severe-vulnerabilities.svg"
                )
                {
                    BoxType = InfoBoxType.Warning
                };
            }
            else if (vulnerabilitiesExist)
            {
                return new CuteInfoBox(
                    "⚠ Vulnerabilities Detected",
                    new SimplePageControl(
                        new P("This package has ", new A(PackageVulnerabilitiesPage.BuildUrl(Feed.FeedId, Package.Id), "unassessed security vulnerabilities"), " that should be reviewed prior to use."),
                        new P("Consider assessing these vulnerabilities or configuring download blocking rules to prevent accidental use.")
                    ),
                    "package-approval.svg"
                )
                {
                    BoxType = InfoBoxType.Warning
                };
            }
        }

        // deprecated / unlisted

        if (Package.Deprecated || Package.Unlisted)
        {
            // Builds the label from the two flags: both set gives "Deprecated and Unlisted",
            // otherwise whichever one is set.
            var state = Package.Deprecated && Package.Unlisted ? "Deprecated and Unlisted" : Package.Deprecated ? "Deprecated" : "Unlisted";

            string? message = null;
            // The reason sentence is built only for a deprecated package with a non-blank reason.
            // Otherwise message stays null and its paragraph is hidden.
            if (Package.Deprecated && !string.IsNullOrWhiteSpace(Package.DeprecationReason))
                message = $"The deprecation reason is \"{Package.DeprecationReason}\". ";
            return new CuteInfoBox(
                $"Package is {state}",
                new SimplePageControl(
                    new P("Unlisted means that this packages version will have reduced visibility in some search results, particularly when using third-party tools the use the API Endpoint. However, ProGet will generally display unlisted packages and consumers can always download/use unlisted packages as long as they know the exact version number.")
                    {
                        Visible = Package.Unlisted
                    },
                    new P("Deprecated means that package consumers will be warned if they have this package version installed / used in their projects.")
                    {
                        Visible = Package.Deprecated
                    },
                    new P(message)
                    {
                        Visible = Package.Deprecated && !string.IsNullOrEmpty(message)
                    }
                ),
                "ninja.svg"
            )
            {
                BoxType = InfoBoxType.Inform
            };
        }
        else if(severeVulnerabilityCount is not null or > 0 || foundLicenses.Any())
        {
            // Reached when vulnerabilities were checked or at least one license was found. For a
            // count of 0 and no licenses the title is "No Severe Vulnerabilities Detected". For a
            // null count with licenses found it is "No Unwanted Licenses Detected".
            var typeName = severeVulnerabilityCount is null ? "Security" : "Severe";
            var title = severeVulnerabilityCount is not null && foundLicenses.Any()
                ? "No " + typeName + " Vulnerabilities or Unwanted Licenses Detected"
                : severeVulnerabilityCount is not null
                    ? "No " + typeName + " Vulnerabilities Detected"
                    : "No Unwanted Licenses Detected";

            var container = new SimplePageControl();

            foreach (var license in foundLicenses)
            {
                // The license code is shown as plain text unless its definition has file hashes.
                // In that case it becomes a popup link to the license file, keyed by the detected
                // hash or else the definition's first hash.
                object licenseElement = license.Definition.Code;
                if (license.Definition.FileHashes.Length > 0)
                {
                    var content = license.DetectedHash ?? license.Definition.FileHashes.First().ToByteArray();
                    licenseElement = new PopupHyperlink(ViewLicenseFilePage.BuildUrl(content), licenseElement);
                }

                // A ", " separator goes before every license except the first, because the
                // container is empty only before the first one is added.
                if (container.Controls.Count > 0)
                    container.Controls.Add(", ");

                container.Controls.Add(licenseElement);
            }

            // Each paragraph shows by its own condition. A null count makes both "> 0" and "== 0"
            // false, so neither vulnerability line appears when vulnerabilities were not checked.
            return new CuteInfoBox(
                title,
                new SimplePageControl(
                    new P("✓ This package has a ", container, " license, and may be used because of configured licensing filtering policies.") { Visible = foundLicenses.Any() },

                    new P($"✓ This package has {severeVulnerabilityCount} known security vulnerabilities, but they've been assessed as non-severe.") { Visible = severeVulnerabilityCount > 0 },
                    new P($"✓ This package has no known security vulnerabilities.") { Visible = severeVulnerabilityCount == 0 }
                ),
                "welcome.svg"
            )
            {
                BoxType = InfoBoxType.Success
            };
        }

        return new SimplePageControl();
    }

    /// <summary>
    /// Offers to repair NuGet versions that have fewer than three dot-separated parts. Any other
    /// feed type, or a version with three or more parts, gets an empty control.
    /// </summary>
    private SimplePageControl CreateQuirkyVersionInfo()
    {
        if (Package.Feed.FeedType != FeedType.NuGet)
            return new SimplePageControl(); // only supports NuGet

        var parts = this.PackageVersion.Split(".");
        if (parts.Length >= 3)
            return new SimplePageControl();

        // The repair deletes one version and adds another, so the button is shown only to users
        // with both rights on this feed. Everyone else sees the explanatory paragraph instead.
        var isAuthorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, Feed.FeedId) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddPackage, Feed.FeedId);
        // Pads the version to three parts. For example, "5" becomes "5.0.0" and "1.2" becomes
        // "1.2.0".
        var nonQuirkyVersion = this.PackageVersion + (parts.Length == 1 ? ".0.0" : ".0");

        return InfoBox.Warning(
            new H2($"{this.Package.Name} {this.Package.Version} uses Quirky Version Number"),
            new P(
                "This is a really old package (pre 2016) and uses a version number that neither ProGet nor NuGet fully supports. It will mostly work, but you'll likely see this " +
                "version listed multiple times when using a connector. See the ",
                PrivobexDocsLink.QuirkyNuGetVersion("Quirky Version Numbers", null),
                " documentation to learn more."
            ),
            new P(
                "ProGet can fix this package for you by repackaging it to ",
                new Element("code", this.PackageName + " " + nonQuirkyVersion),
                " and then deleting this quirky version."
            ),
            new P("However, you do not have DeletePackage and AddPackage privileges for this feed.")
            {
                Visible = !isAuthorized
            },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Repackage to " + this.PackageName + " " + nonQuirkyVersion,
                    async () =>
                    {
                        // Repackages to the padded version, installs the result, deletes the
                        // quirky original and redirects to the new version. Because installation
                        // comes before deletion, an exception during install stops the handler
                        // before the original is removed.
                        using var nugetFeed = (NuGetFeed)Feed.GetFeed(this.Feed.FeedId);
                        IRepackageFeed repackFeed = nugetFeed;
                        using var results = await repackFeed.RepackageAsync(
                            new RepackageOptions
                            {
                                Group = this.PackageGroup,
                                Name = this.PackageName,
                                OriginalVersion = this.PackageVersion,
                                NewVersion = nonQuirkyVersion,
                                Comments = "Converted from quirky version",
                                RepackagedBy = WebUserContext.UserInfo?.Name
                            }
                        );

                        await repackFeed.InstallPackageAsync(results);
                        await nugetFeed.DeletePackageAsync(this.Package.Id, false);
                        // The redirect passes a null group, so the URL has no group segment.
                        this.Context.Response.Redirect(BuildUrl(this.Feed.FeedId, null, this.PackageName, nonQuirkyVersion));
                    }
                )
            )
            {
                Visible = isAuthorized
            }
        );
    }

    /// <summary>
    /// Only remote PyPI packages are checked. Missing Published metadata is treated as a sign of a
    /// connector with limited metadata, and any other package gets an empty control.
    /// </summary>
    private async ValueTask<SimplePageControl> CreatePypiFeedInfo()
    {
        if (this.Package.Feed.FeedType == FeedType.PyPackages && !this.Package.IsLocal)
        {
            var metadata = await this.Package.GetMetadataAsync();
            if (!metadata.Published.HasValue)
            {
                return InfoBox.Info(
                    new H2("Limited Remote Package Information"),
                    new P("This package is from a remote connector that does not support the full JSON API used by pypi.org. \nYou can still browse a minimal set of information and download it, but you will need to pull \nthe package to ProGet to see more details.")
                );
            }
        }

        return new SimplePageControl();
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Package.Title;

        // The database context is disposed when the method ends. In this method it is used only
        // for the NuGet symbol lookup.
        using var db = new Context();
       
        if (this.Feed is NuGetFeed)
        {
            // The symbol notice appears only when an indexed symbol package exists for this name
            // and normalized version.
            var symbolPackage = await db.NuGet_GetSymbolPackageAsync(this.Feed.FeedId, this.Package.Name, this.Package.Version.ToNormalizedUniqueString());
            if (symbolPackage != null)
            {
                content.Controls.Add(
                    InfoBox.Success(
                        new P("This package has a NuGet symbol package (.snupkg) that has been indexed."),
                        new ActionButtonContainer(
                            new ButtonLink(
                                PackageSymbolsPage.BuildUrl(this.Feed.FeedId, this.Package.Id),
                                "View Symbols"
                            )
                        )
                    )
                );
            }
        }
        // The three banners are always added in this order. Each may be an empty control.
        content.Controls.Add(
           await CreatePackageStatusInfoAsync(),
           CreateQuirkyVersionInfo(),
           await CreatePypiFeedInfo()
        );

        // Drops instructions whose Id is in the feed's hidden list, where a null list hides
        // nothing. A null result from the provider stays null, and the Count check below then
        // skips the section.
        var instructions = this.FeedUrlProvider.GetPackageInstallInstructions(this.Package)?.Where(i => !(this.Package.Feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) ?? false)).ToList();
        if (instructions?.Count > 0)
        {
            // A single instruction is shown under its own name as the heading. Several are shown
            // as tabs under "Usage Instructions", each tab with its own help link.
            if (instructions.Count == 1)
            {
                var ii = instructions.Single();
                content.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            ii.Name,
                            new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId), "configuration help")
                        ),
                        new UsageInstruction(ii.Instruction)
                    )
                );
            }
            else
            {
                content.Controls.Add(
                    new TitledContainer("Usage Instructions",
                    new TabbedContainer(
                        instructions.Select(
                            ii => new TabbedContent(
                                ii.Name,
                                new Div(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId), "configuration help")) { Style = "float: right" },
                                new UsageInstruction(ii.Instruction)
                            )
                        )
                    ))
                );
            }
        }

        // A description is shown only when its text is not blank. Its format selects the
        // rendering: Markdown, literal HTML, text with preserved line breaks, or plain text. The
        // heading and the paragraph are added as sibling controls.
        var metadata = await Package.GetMetadataAsync();
        if (metadata?.Description is not null && !string.IsNullOrWhiteSpace(metadata?.Description?.Text))
        {
            if (metadata.Description.Format == TextFormat.Markdown)
            {
                content.Controls.Add(
                    new TitledContainer("Description"),
                    new P(new MarkdownTextElement(metadata.Description.Text))
                );
            }
            else if (metadata.Description.Format == TextFormat.Html)
            {
                content.Controls.Add(
                    new TitledContainer("Description"),
                    new P(new LiteralHtml(metadata.Description.Text))
                );
            }
            else if (metadata.Description.Format == TextFormat.RichTextWhiteSpace)
            {
                content.Controls.Add(
                    new TitledContainer("Description"),
                    new P(metadata.Description.Text) { Style = "white-space: pre-line" }
                );
            }
            else
            {
                content.Controls.Add(
                    new TitledContainer("Description"),
                    new P(metadata.Description.Text)
                );
            }
        }

        
        if (this.Feed is TerraformFeed)
        {
            // For Terraform, the README comes from the canonical package cast to ITerraformModule,
            // and the section is skipped when it has none.
            var readme = ((ITerraformModule)this.Package.StandardCanonicalPackage).Readme;
            if (readme is not null)
            {
                content.Controls.Add(
                    new TitledContainer("README"),
                    new P(new MarkdownTextElement(readme.Text))
                );
            }
        }
        else if (this.Feed is ConanFeed)
        {
            this.AddConanRecipes(content);
        }
        else if (this.Feed is NuGetFeed or HelmFeed && (this.Package.IsCached || this.Package.IsLocal))
        {
            // The README is read from inside the package file, so only cached or local packages
            // are tried. A Helm chart's README sits under a folder named after the package, while
            // NuGet's sits at the root.
            var readmePath = this.Feed is HelmFeed ? this.Package.Name + "/README.md" : "README.md";
            var feed = (IStandardPackageFeed)base.Feed;
            // This key uses the raw PackageVersion string, unlike the symbol and vulnerability
            // lookups.
            var version = new PackageVersionId(new PackageNameId(this.Feed.FeedType, this.Package.Name, this.Package.Group), this.PackageVersion);
            try
            {
                using var file = await feed.GetFileWithinPackageAsync(version, readmePath, this.Context.CancellationToken);
                if (file != null)
                {
                    using var stream = file.Open();
                    using var reader = new StreamReader(stream);
                    content.Controls.Add(
                        new TitledContainer("README"),
                        new P(new MarkdownTextElement(reader.ReadToEnd()))
                    );
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the README becomes an error box in the README
                // section instead of failing the page.
                content.Controls.Add(
                    new TitledContainer("README"),
                    InfoBox.Error($"Unable to display {readmePath}: {ex.Message}")
                );
            }
        }

        // The Files section is added only when at least one file is returned.
        var packageFiles = await this.Package.GetPackageFilesAsync();
        if (packageFiles != null && packageFiles.Count > 0)
        {
            var addFileLink = this.FeedUrlProvider.GetAddFileLink(this.Package);
            var heading = addFileLink == null
                ? new TitledContainerHeading("Files")
                : new TitledContainerHeading("Files", addFileLink);

            content.Controls.Add(
                new TitledContainer(
                    heading,
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Size", "Published", ""),
                        packageFiles.Select(
                            f =>
                            {
                                // A file with no Package uses its DownloadUrl unchanged. Otherwise
                                // the URL is prefixed with the feed's ProGet base URL.
                                var downloadLink = f.Package == null
                                    ? f.DownloadUrl
                                    : this.Feed.ProGetBaseUrl + f.DownloadUrl;

                                // A file whose package state is IndexedInfo counts as remote. Such
                                // a file gets the remote icon, and its delete button is hidden.
                                bool isRemote = f.Package?.PackageState == FeedPackageState.IndexedInfo;
                                return new StyledTableRow(
                                    new SimplePageControl(
                                        new A(downloadLink, f.Name),
                                        new Img("/Resources/Images/Icons/package-remote.30.png", "Remote File")
                                        {
                                            Visible = isRemote,
                                            Style = "vertical-align: bottom; height: 15px; padding-left: 4px;",
                                        }),
                                    f.Size == null ? string.Empty : WUtil.FormatSize(f.Size.GetValueOrDefault()),
                                    WUtil.FormatUtcDateTime(f.Published?.UtcDateTime, DateTimeFormat.Full) ?? string.Empty,
                                    new ActionButtonContainer(
                                        new SmallDeleteButton(DeletePackageFilePage.BuildUrl(this.Feed.FeedId, f.PackageVersionId.GetValueOrDefault(), f.Name))
                                    )
                                    {
                                        // Deletion needs the DeletePackage right on this feed, and
                                        // remote files can never be deleted from here.
                                        Visible = Extensions.CanPerformTask(UserContext.Current, ProGetSecuredTask.DeletePackage, this.Feed.FeedId) && !isRemote
                                    }
                                );
                            }
                        )
                    )
                )
            );
        }
    }

    /// <summary>
    /// A package that is not local has no status to set yet, so plain text tells the user to pull
    /// it first. A local package gets a modal link that is secured by the SetPackagePermissions
    /// task.
    /// </summary>
    private object CreateSetPackageStatusLink()
    {
        if (!Package.IsLocal)
            return new SimplePageControl("first pulling the package, and then setting the package status");

        return
            new A(SetPackageStatusPage.BuildUrl(this.Package), "setting the package status")
                .ToModalLink()
                .ToSecuredLink(ProGetSecuredTask.SetPackagePermissions, this.Feed.FeedId);
    }
}
