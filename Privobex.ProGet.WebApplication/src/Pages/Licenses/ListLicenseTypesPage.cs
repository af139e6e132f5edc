/*
 * Renders a licensing admin page with a table of license definitions and a modal page that
 * refreshes those definitions from a web download. The list page clears the license cache first,
 * then builds one table row per definition returned. Each row shows the code link, the policy
 * verdict, the detection methods and a delete action. A help box above the table is picked from
 * three cases: bulk-edit mode, no policy having any license rule or license default, or the
 * general case. The rebuild modal imports the definitions on postback, clears the same cache and
 * closes itself.
 */
using System.Collections.Immutable;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("License Types & Rules")]
[CanonicalUrl("/licenses/types")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLicensing)]
internal sealed class ListLicenseTypesPage : ProGetSimplePage
{
    /// <summary>
    /// Optional query argument. When true, rows become selectable, per-row delete buttons are
    /// hidden and the help box offers bulk delete, edit and exit buttons.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    /// <summary>
    /// A non-null value is appended as a URL fragment, so "MIT" gives the page URL followed by
    /// "#MIT". Because each row's ID is set to the license code, the fragment points at the row
    /// whose code equals that value. Null yields the bare URL.
    /// </summary>
    public static string BuildUrl(string spdx = null) => HttpArgumentProvider.BuildUrl<ListLicenseTypesPage>() + (spdx == null ? "" : "#" + spdx);

    /// <summary>
    /// Builds the page URL with BulkEdit set explicitly; the "Exit bulk edit" button uses it with
    /// false.
    /// </summary>
    private string BuildUrl(bool bulkEdit) => HttpArgumentProvider.BuildUrl<ListLicenseTypesPage>(Arg(nameof(BulkEdit), bulkEdit));

    protected override void CreateChildControls()
    {
        // invalidate cache; this page is rarely accessed and
        // there's no build-in way to invalidate, so it's worth it
        // to reload from the database
        LicenseMan.InvalidateCache();

        // Called after the invalidation, so these definitions come from the reloaded data rather
        // than a stale cache.
        var licenses = LicenseMan.GetLicenseDefinitions();

        // Four columns; the blank last heading is over the cell that holds the delete button. Row
        // selection is turned on only in bulk-edit mode.
        var table = new AhTable(new AhTableHeaderRow("License", "Rule", "Detection", ""))
        {
            AllowSelecting = BulkEdit,
            EmptyRowMessage = "No licenses defined."
        };

        foreach (var license in licenses)
        {
            // Typed as object because it may be replaced below by a wrapper that adds a "view"
            // link. The code opens the edit form as a modal and is secured by the licensing task.
            var codeLabel = (object)new A(EditLicenseDefinitionPage.BuildUrl(license.Id), license.Code) { Title = license.Title }.ToModalLink(table).ToSecuredLink(ProGetSecuredTask.ManageLicensing);

            if (license.FileHashes.Length > 0)
            {
                // Only the first embedded file is linked here; the file page lists the other
                // hashes as alternate text.
                codeLabel = new SimplePageControl(codeLabel, " (", new PopupHyperlink(ViewLicenseFilePage.BuildUrl(license.FileHashes[0].ToString()), "view"), ")");
            }
            
            // Each label is one detection method. They are later joined with ", " into a single
            // cell, and an empty list leaves the cell blank.
            var detectionLabels = new List<object>();

            if (license.SpdxCodes.Length == 1)
            {
                detectionLabels.Add(new Span("SPDX") { Title = license.SpdxCodes[0] });
            }
            else if (license.SpdxCodes.Length > 0)
            {
                detectionLabels.Add(new Span($"SPDXs ({license.SpdxCodes.Length})") { Title = string.Join(", ", license.SpdxCodes) });
            }
            if (license.LicenseUrls.Length > 0)
            {
                var packageUrlCount = license.LicenseUrls.Count(url => url.StartsWith("package://", StringComparison.OrdinalIgnoreCase));
                if (packageUrlCount > 0)
                {
                    detectionLabels.Add(new Span($"Legacy Package URLs ({packageUrlCount})"));
                }

                detectionLabels.Add(new Span("License URLs") { Title = string.Join("\n", license.LicenseUrls) });
            }
            if (license.NameIds.Length > 0)
            {
                detectionLabels.Add(new LiteralHtml($"Package Names ({license.NameIds.Length})"));
            }
            if (license.VersionIds.Length > 0)
            {
                detectionLabels.Add(new LiteralHtml($"Package Versions ({license.VersionIds.Length})"));
            }
            if (license.FileHashes.Length > 0)
            {
                detectionLabels.Add(new Span($"Embedded Files ({license.FileHashes.Length})"));
            }

            // The analysis returns the effective rule and its explanation text. Allow is shown as
            // success and RequireApproval as warning, while any other value, Block included, is
            // shown as an error.
            var (policyRule, explanation) = PolicyMan.AnalyzeLicense(license.Id);
            var ruleControl = new InfoBlock(explanation)
            {
                BlockType = policyRule switch
                {
                    PolicyRule.Allow => InfoBlockType.Success,
                    PolicyRule.RequireApproval => InfoBlockType.Warning,
                    _ => InfoBlockType.Error,
                }
            };

            // The rule cell links to the per-license rules modal. In the detection cell the first
            // label has no prefix and each later one is prefixed with ", ", so labels A, B, C
            // render as "A, B, C".
            table.AddRow(
                new AhTableRow(
                    codeLabel,
                    new A(ruleControl) { Href = ViewLicenseRulesPage.BuildUrl(license.Id) }.ToModalLink(table).ToSecuredLink(ProGetSecuredTask.ManageLicensing),
                    new AhTableCell(detectionLabels.Select((c, i) => new SimplePageControl(i == 0 ? "" : ", ", c))),
                    new ActionButtonContainer(new SmallDeleteButton(DeleteLicensePage.BuildUrl(license.Id)) { Visible = !BulkEdit })
                )
                {
                    // The row ID is the license code, which the URL fragment from BuildUrl
                    // targets. DataId carries the numeric license id as text.
                    ID = license.Code,
                    DataId = license.Id.ToString()
                }
            );
        }

        InfoBox helpBlock;
        // Bulk-edit mode takes precedence over the other two help boxes.
        if (BulkEdit)
        {
            helpBlock = new InfoBox(
                InfoBoxType.Information,
                new P("Bulk Edit Mode is currently enabled, which allows you to edit or delete multiple license rules selecting them and using one of the buttons below. "),
                new ActionButtonContainer(
                    new ButtonLink("#", "Delete selected") { Color = ButtonColor.Red, Solid = true }.ToModalLink(),
                    new ButtonLink("#", "Edit selected") { Color = ButtonColor.Blue, Solid = true }.ToModalLink(),
                    new ButtonLink(this.BuildUrl(bulkEdit: false), "Exit bulk edit") { Solid = false, Color = ButtonColor.Gray }
                )
            );
        }
        else if (PolicyMan.AllPolicies.All(p => !p.LicenseRules.Any() && !p.OtherRules.UndectableLicense.HasValue && !p.OtherRules.UnspecifiedLicense.HasValue))
        {
            // The onboarding case applies when no policy has license rules or an undetectable or
            // unspecified license default. In it, free, edge-node or invalid licensing shows a
            // note that downloads will not be blocked.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                helpBlock = new CuteInfoBox(
                    "ProGet Free Edition License Blocking Rule",
                    new SimplePageControl(
                        new P("The free edition will not block downloads, but you can still assign license types and create rules."),
                        new P("See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking", null), " documentation to learn more.")
                    ),
                    "shrug.svg"
                )
                {
                    BoxType = InfoBoxType.Information
                };
            }
            else
            {
                // The onboarding prompt for paid editions; its GPL-3.0 link is a fragment that
                // jumps to that row if a license with code "GPL-3.0" exists.
                helpBlock = new CuteInfoBox(
                    "Let's Configure a License Blocking Rule",
                    new SimplePageControl(
                        new P("ProGet is configured to allow downloads of all open-source packages, included ones that require you to open-source your own code by using the package."),
                        new P("To add a rule, find and click on the license to edit (such as ", new A("#GPL-3.0", "GPL-3.0"), "), then add a Global Rule to Block the license."),
                        new P("You can also change the \"default rules\", so that only licenses you explicitly allow can be downloaded.")
                    ),
                    "run-shield.svg"
                );
            }
        }
        else
        {
            // At least one policy already carries license rules or defaults, so only general
            // guidance and a link to the policies page are shown.
            helpBlock = new InfoBox(
                default(InfoBoxType),
                new P("ProGet can detect the license agreement that packages use and allow or block downloads of that package based on policies you define."),
                new P("Note that this only applies to feeds with the \"license detection and blocking\" feature enabled."),
                new ActionButtonContainer(new ButtonLink(ListPoliciesPage.BuildUrl(), "View Policies"))
            );
        }

        // The banner links to the projects and license usage pages. Below it come the chosen help
        // box and the table, with header links opening the rebuild and add-license modals.
        base.MainContent.Add(
            new ProGetBanner(this.Title)
            {
                { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() },
                { "License Usage", LicensesOverviewPage.BuildUrl() }
            },
            new ContentContainer(
                helpBlock,
                new TitledContainer(
                    new TitledContainerHeading(
                        "License Types & Rules",
                        new A(RebuildLicenseTypesPage.BuildUrl(), "update definitions").ToModalLink(true),
                        " | ",
                        new A(CreateLicensePage.BuildUrl(), "add license type").ToModalLink()
                    ),
                    table
                )
            )
        );
    }

    /// <summary>
    /// Modal page reached from the "update definitions" link in the table header.
    /// </summary>
    [PageTitle("Update/Rebuild Licensing Definitions")]
    [CanonicalUrl("/licenses/rebuild-database")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageLicensing)]
    public sealed class RebuildLicenseTypesPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RebuildLicenseTypesPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new H2(this.Title),
                    new P("ProGet 2024 includes a comprehensive database of open-source licenses, texts, detection methods, and expert legal analysis. Each time you upgrade ProGet 2024, the bundled definitions will be automatically merged with your own licensing definitions. You can also manually update the definitions using this page."),
                    new P("Clicking \"Update Definitions\" below will download Fabrikam's licensing database and perform a merge. This will not impact your license rules (i.e. blocking downloads), just the definitions used to detect licenses.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Update Definitions", async () =>
                    {
                        // The order matters: import first, then clear the cache so the next read
                        // reloads the merged definitions, then close the modal.
                        await LicenseImporter.ImportLicenseDatabaseFromWebAsync();
                        LicenseMan.InvalidateCache();
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );

            // The base method runs after the content is added.
            base.CreateChildControls();
        }
    }
}
