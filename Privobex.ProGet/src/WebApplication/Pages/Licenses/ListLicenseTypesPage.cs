/*
 * Renders the admin page that lists every license definition and the rule analysis for each one.
 * It reloads the definitions, then builds one table row per definition with an edit link, a
 * colored rule summary, tags that describe how the license is detected, and a delete button. A
 * help box is chosen from bulk-edit mode and from whether any policy defines license rules. The
 * banner, the help box and the table are then added to the main content. A nested modal page
 * downloads and merges the license database, clears the same cache and closes itself.
 */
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
[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
internal sealed class ListLicenseTypesPage : ProGetSimplePage
{
    /// <summary>
    /// When true, rows become selectable, per-row delete buttons are hidden and the bulk-edit
    /// warning box is shown instead of the normal help.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; } = false;

    public static string BuildUrl(string? spdx = null) => HttpArgumentProvider.BuildUrl<ListLicenseTypesPage>() + (spdx == null ? "" : "#" + spdx);
    /// <summary>
    /// Carries BulkEdit as a query argument; the "Exit bulk edit" button uses it with false to
    /// return to normal mode.
    /// </summary>
    private string BuildUrl(bool bulkEdit) => HttpArgumentProvider.BuildUrl<ListLicenseTypesPage>(Arg("BulkEdit", bulkEdit));

    protected override void CreateChildControls()
    {
        // Clearing the cache first makes the read below return current definitions rather than a
        // previously cached set.
        LicenseMan.InvalidateCache();

        var defs = LicenseMan.GetLicenseDefinitions();

        var table = new AhTable(new AhTableHeaderRow("License", "Rule", "Detection", ""))
        {
            AllowSelecting = this.BulkEdit,
            EmptyRowMessage = "No licenses defined."
        };

        foreach (var def in defs)
        {
            // Typed as object because, when the definition has embedded files, it is replaced
            // below by a composite control that wraps this link.
            object jumpLink = new SimpleHtml.A(EditLicenseDefinitionPage.BuildUrl(def.Id), def.Code) { Title = def.Title }.ToModalLink(table).ToSecuredLink(ProGetSecuredTask.FeedAdmin);

            // Only the first file hash gets a "view" link; the total number of embedded files is
            // shown as a tag further down.
            if (def.FileHashes.Length > 0)
                jumpLink = new SimplePageControl([jumpLink, " (", new PopupHyperlink(ViewLicenseFilePage.BuildUrl(def.FileHashes[0].ToString()), "view"), ")"]);

            var tags = new List<object>();
            if (def.SpdxCodes.Length == 1)
                tags.Add(new SimpleHtml.Span("SPDX") { Title = def.SpdxCodes[0] });
            else if (def.SpdxCodes.Length > 0)
                tags.Add(new SimpleHtml.Span($"SPDXs ({def.SpdxCodes.Length})") { Title = string.Join(", ", def.SpdxCodes) });

            if (def.LicenseUrls.Length > 0)
            {
                var legacyPackageUrlCount = def.LicenseUrls.Count(url => url.StartsWith("package://", StringComparison.OrdinalIgnoreCase));
                if (legacyPackageUrlCount > 0) 
                    tags.Add(new SimpleHtml.Span($"Legacy Package URLs ({legacyPackageUrlCount})"));

                tags.Add(new SimpleHtml.Span("License URLs") { Title = string.Join("\n", def.LicenseUrls) });
            }

            if (def.NameIds.Length > 0)
                tags.Add(new LiteralHtml($"Package Names ({def.NameIds.Length})"));

            if (def.VersionIds.Length > 0)
                tags.Add(new LiteralHtml($"Package Versions ({def.VersionIds.Length})"));

            if (def.FileHashes.Length > 0)
                tags.Add(new SimpleHtml.Span($"Embedded Files ({def.FileHashes.Length})"));

            // The returned rule only sets the block color: Warn maps to a warning alert,
            // Noncompliant to an error alert, and any other value to no alert styling.
            var (analysis, analysisMarkup) = PolicyMan.AnalyzeLicense(def.Id);
            var analysisInfo = new InfoBlock(analysisMarkup)
            {
                BlockType = analysis switch
                {
                    PolicyRule.Warn => InfoBlockType.AlertWarning,
                    PolicyRule.Noncompliant => InfoBlockType.AlertError,
                    _ => InfoBlockType.AlertNone
                }
            };

            // The four cells follow the header order: license, rule, detection, actions.
            table.AddRow(new AhTableRow
            (
                jumpLink,
                new SimpleHtml.A(analysisInfo) { Href = ViewLicenseRulesPage.BuildUrl(def.Id) }.ToModalLink(table).ToSecuredLink(ProGetSecuredTask.FeedAdmin),
                new AhTableCell(tags.Select((c, i) => new SimplePageControl([i == 0 ? "" : ", ", c]))),
                new ActionButtonContainer(
                    new SmallDeleteButton(DeleteLicensePage.BuildUrl(def.Id)) { Visible = !this.BulkEdit }
                )
            )
            {
                // The row ID is the license code, which is what the "#GPL-3.0" sample link in the
                // help text points at.
                ID = def.Code,
                DataId = def.Id.ToString()
            });
        }

        InfoBox helpBox;

        // Bulk-edit mode takes priority over both policy-based help boxes.
        if (this.BulkEdit)
        {
            helpBox = new InfoBox(
                InfoBoxType.Warning,
                new SimpleHtml.P("Bulk Edit Mode is currently enabled, which allows you to edit or delete multiple license rules selecting them and using one of the buttons below. "),
                new ActionButtonContainer(
                    new ButtonLink("#", "Delete selected") { Color = ButtonColor.Red, Solid = true }.ToModalLink(),
                    new ButtonLink("#", "Edit selected") { Color = ButtonColor.Blue, Solid = true }.ToModalLink(),
                    new ButtonLink(this.BuildUrl(false), "Exit bulk edit") { Solid = false, Color = ButtonColor.Dimmed }
                )
            );
        }
        else if (PolicyMan.AllPolicies.All(p => !p.LicenseRules.Any() && p.OtherRules.UndectableLicense == null && p.OtherRules.UnspecifiedLicense == null))
        {
            // Reached when no policy has license rules or either of the undetectable and
            // unspecified license rules; All returns true for an empty policy list, so having no
            // policies also ends up here.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                // Free, edge-node or invalid licensing gets a notice that downloads are not
                // blocked, while rules can still be assigned.
                helpBox = new CuteInfoBox
                (
                    "ProGet Free Edition License Blocking Rule",
                    new SimplePageControl(
                        new SimpleHtml.P("The free edition will not block downloads, but you can still assign license types and create rules."),
                        new SimpleHtml.P(["See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " documentation to learn more."])
                    ),
                    "shrug.svg"
                )
                {
                    BoxType = InfoBoxType.Warning,
                };
            }
            else
            {
                // Otherwise an onboarding box explains how to add a first blocking rule.
                helpBox = new CuteInfoBox
                (
                    "Let's Configure a License Blocking Rule",
                    new SimplePageControl(
                        new SimpleHtml.P("ProGet is configured to allow downloads of all open-source packages, included ones that require you to open-source your own code by using the package."),
                        new SimpleHtml.P(["To add a rule, find and click on the license to edit (such as ", new SimpleHtml.A("#GPL-3.0", "GPL-3.0"), "), then add a Global Rule to Block the license."]),
                        new SimpleHtml.P("You can also change the \"default rules\", so that only licenses you explicitly allow can be downloaded.")
                    ),
                    "run-shield.svg"
                );
            }
        }
        else
        {
            // Shown once at least one policy defines a license-related rule.
            helpBox = new InfoBox(
                InfoBoxType.Info,
                new SimpleHtml.P("ProGet can detect the license agreement that packages use and allow or block downloads of that package based on policies you define."),
                new SimpleHtml.P("Note that this only applies to feeds with the \"license detection and blocking\" feature enabled."),
                new ActionButtonContainer(
                    new ButtonLink(ListPoliciesPage.BuildUrl(), "View Policies")
                )
            );
        }

        // The banner links to the analysis and usage pages, and the help box sits above the titled
        // table, which also links to the rebuild and create modals.
        this.MainContent.Add(
            new ProGetBanner(Title)
            {
                { "Reporting & Software Composition Analysis (SCA)", ListProjectsPage.BuildUrl() },
                { "License Usage", LicensesOverviewPage.BuildUrl() },
            },
            new ContentContainer(
                helpBox,
                new TitledContainer(
                    new TitledContainerHeading(
                        "License Types & Rules",
                        new SimpleHtml.A(RebuildLicenseTypesPage.BuildUrl(), "update definitions").ToModalLink(true),
                        " | ",
                        new SimpleHtml.A(CreateLicensePage.BuildUrl(), "add license type").ToModalLink()
                    ),
                    table
                )
            )
        );
    }

    [PageTitle("Update/Rebuild Licensing Definitions")]
    [CanonicalUrl("/licenses/rebuild-database")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
    public sealed class RebuildLicenseTypesPage : ProGetSimplePage
    {
        /// <summary>
        /// Built from the nested type, so the URL resolves to this modal page and not to the outer
        /// list page.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListLicenseTypesPage.RebuildLicenseTypesPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new SimpleHtml.H2(this.Title),
                    new SimpleHtml.P("ProGet 2024 includes a comprehensive database of open-source licenses, texts, detection methods, and expert legal analysis. Each time you upgrade ProGet 2024, the bundled definitions will be automatically merged with your own licensing definitions. You can also manually update the definitions using this page."),
                    new SimpleHtml.P("Clicking \"Update Definitions\" below will download Privobex's licensing database and perform a merge. This will not impact your license rules (i.e. blocking downloads), just the definitions used to detect licenses.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Update Definitions", async () =>
                    {
                        // The steps run in order: merge the downloaded database, clear the cache
                        // so the list page reads the merged definitions, then close the modal.
                        await LicenseImporter.ImportLicenseDatabaseFromWebAsync();
                        LicenseMan.InvalidateCache();
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );

            // Called after the content is added, so the base page runs its own setup with this
            // page's controls already in place.
            base.CreateChildControls();
        }
    }
}
