/*
 * Renders the modal for creating or editing a project build, plus a nested modal for editing a
 * build's package list, and serves two Ajax endpoints for the imported SBOM files of a build. The
 * main page takes either an existing build id or a project id, fills its inputs from the stored
 * build, and saves everything in one call to Projects_CreateOrUpdateBuild when Save is posted
 * back. SBOMs are listed only when editing; each row links to DownloadSbom and offers a delete
 * button that calls DeleteSbom and refreshes the table. The package page compares the submitted
 * package URLs with the build's current ones and applies only the differences inside one
 * transaction.
 */
using Privobex.AgentFileSystem;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls;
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
using System.IO.Compression;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Create Build")]
[CanonicalUrl("/projects/builds/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectModify)]
internal sealed class CreateOrEditBuildPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Either argument may be null; editing passes the build id, creating passes the project id,
    /// and CreateChildControls requires at least one.
    /// </summary>
    public static string BuildUrl(int? projectBuildId = null, int? projectId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBuildPage>(Arg(nameof(ProjectBuildId), projectBuildId), Arg(nameof(ProjectId), projectId));

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ProjectModify)]
    private static void DeleteSbom(int sbomId)
    {
        // Only the SBOM record is deleted; the confirmation text in the table says packages added
        // during its import stay.
        DB.Projects_DeleteBuildSbom(sbomId);
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ProjectView)]
    private static async Task DownloadSbom(AhHttpContext context)
    {
        // A missing or non-numeric id query value goes to the else branch and throws instead of
        // returning 404.
        if (int.TryParse(context.Request.QueryString["id"], out var sbomId))
        {
            var sbom = await DB.Projects_GetBuildSbomAsync(sbomId) ?? throw new HttpException(404, "Cannot find Software Bill Of Materials");
            // Format_Code "X" or "J" picks XML or JSON; any other code falls back to plain text
            // for both the content type and the file name below.
            context.Response.ContentType = sbom.Format_Code switch
            {
                "X" => "application/xml",
                "J" => "application/json",
                _ => "application/text"
            };
            context.Response.AddHeader("filename", sbom.Format_Code switch
            {
                "X" => "sbom.xml",
                "J" => "sbom.json",
                _ => "sbom.txt"
            });
            // The stored bytes are Brotli-compressed, so a client that accepts Brotli gets them
            // unchanged, labelled with Content-Encoding br.
            if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Brotli))
            {
                context.Response.AppendHeader("Content-Encoding", "br");
                context.Response.BufferOutput = false;
                // Content-Length is the compressed byte count, which matches what is written
                // because the body is the stored bytes as they are.
                context.Response.AppendHeader("Content-Length", sbom.OribinalSbom_Bytes.Length.ToString());
                await context.Response.OutputStream.WriteAsync(sbom.OribinalSbom_Bytes, context.CancellationToken);
            }
            else
            {
                // For clients without Brotli support the stored bytes are decompressed on the fly
                // and streamed, so no length header is set on this path.
                using var sbomStream = new MemoryStream(sbom.OribinalSbom_Bytes, false);
                using var brotli = new BrotliStream(sbomStream, CompressionMode.Decompress);
                await brotli.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
            }

        }
        else
        {
            throw new InvalidOperationException("Cannot find Software Bill Of Materials");
        }
    }

    protected override void CreateChildControls()
    {
        // At least one id is needed so the build's project is known on save.
        if (this.ProjectId == null && this.ProjectBuildId == null) throw new InvalidOperationException("ProjectBuildId or ProjectId is required");

        // With a build id the stored build supplies every field; without one the inputs start
        // empty and a fresh configuration is used.
        var build = this.ProjectBuildId != null ? DB.Projects_GetBuild(this.ProjectBuildId) : null;
        var config = build?.Configuration ?? new ProjectReleaseConfiguration();
        if (build != null) this.Title = "Edit Build " + build.Build_Number;

        // The build's own project wins over the query string, so an edit cannot move a build to
        // another project.
        int? projectId = build?.Project_Id ?? this.ProjectId;
        var project_all = DB.Projects_GetProjects();

        AhTextInput txtBuildNumber = new() { MaxLength = 200, Value = build?.Build_Number, Required = true };
        AhTextInput txtReleaseNumber = new() { MaxLength = 200, Value = build?.Release_Number };
        AhTextInput txtBuildUrl = new() { MaxLength = 200, Value = config.Url };
        Select ddlStatus = new(new Option("Active", "A"), new Option("Archived", "U")) { SelectedValue = build?.BuildStatus_Code };

        // Rejects a build number that another build already uses among the builds fetched for this
        // project and the trimmed release number; a blank release number is passed as null.
        txtBuildNumber.ServerValidate = val =>
        {
            // When editing, the build being edited is excluded, so saving it again with its
            // unchanged number passes. For example, editing build 7 numbered "1.0" matches only
            // itself and is accepted, while a new build "1.0" would be refused.
            var release = DB.Projects_GetBuilds(projectId ?? build?.Project_Id, null, null, AH.NullIf(txtReleaseNumber.Value?.Trim(), string.Empty))
                .FirstOrDefault(b => b.Build_Number == val && (build == null || build.ProjectBuild_Id != b.ProjectBuild_Id))
                ;

            if (release == null)
                return true;
            else
                return new ValidationResults(false, "Build Number already in use");
        };

        // The stage shown, and the one given to new builds, is the stage with the lowest
        // DisplaySequence; First throws if no stages are configured.
        var buildstage = BuildMan.GetStages().OrderBy(b => b.Configuration.DisplaySequence).First().ProjectBuildStage_Name;
        AhControls.Add(this.MainContent,
            new SlimFormField((LiteralHtml)"Build stage:", buildstage),
            new SlimFormField((LiteralHtml)"Build number:", txtBuildNumber),
            new SlimFormField((LiteralHtml)"Release number:", txtReleaseNumber),
            new SlimFormField((LiteralHtml)"Status:", ddlStatus)
            {
                HelpText = (LiteralHtml)"Indicates that this Build is actively in development anymore or is deployed somewhere."
            }
        );

        AhControls.Add(this.MainContent,
            new SlimFormField((LiteralHtml)"SBOM build URL:", txtBuildUrl)
            {
                Category = "SBOM Settings",
                HelpText = (LiteralHtml)"This is exported as part of a SBOM document"
            }
        );

        // The SBOM list is shown only for an existing build, since a new build has nothing
        // imported yet.
        if (build != null)
        {
            // Newest uploads are listed first.
            var sboms = DB.Projects_GetBuildSboms(ProjectBuildId).OrderByDescending(s => s.Upload_Date);
            var sbomTable = new AhTable(new AhTableHeaderRow("Uploaded Date", "File Type", ""))
            {
                ID = "sboms"
            };

            foreach (var sbom in sboms)
            {
                // Each row links to DownloadSbom with the SBOM id and has a delete button whose
                // Ajax call refreshes this table when it closes.
                sbomTable.AddRow(
                    new AhTableRow(
                        new PopupHyperlink($"{Ajax.GetUrl(DownloadSbom)}?id={sbom.ProjectBuildSbom_Id}", sbom.Upload_Date.FormatUtcDateTime(DateTimeFormat.Full)),
                        sbom.Format_Code switch
                        {
                            "X" => "XML",
                            "J" => "JSON",
                            _ => "unknown"
                        },
                        new AhTableCell(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteSbom, sbom.ProjectBuildSbom_Id), "Are you sure you want to delete this imported SBOM? This will not remove the packages that were added during import.")
                            {
                                UpdateOnClose = sbomTable
                            }
                        )
                    )
                );
            }

            // With no SBOM rows a single placeholder cell spanning all three columns keeps the
            // table from rendering empty.
            if (sbomTable.Body.Rows.Count == 0)
            {
                sbomTable.AddRow(
                    new AhTableRow(
                        new AhTableCell(
                            new I("There are no SBOM files to show.")
                        )
                        {
                            ColumnSpan = 3
                        }
                    )
                );
            }

            this.MainContent.Add(
                new SlimFormField((LiteralHtml)"Imported SBOM:", sbomTable)
                {
                    Category = "SBOM Settings"
                }
            );
        }

        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteBuildPage.BuildUrl(ProjectBuildId ?? 0), "Delete Build...")
                    { 
                        Color = ButtonColor.Red, 
                        Solid = true 
                    },
                    new ButtonLink(EditBuildPackagesPage.BuildUrl(ProjectBuildId ?? 0), "Edit Packages...")
                    { 
                        Color = ButtonColor.None
                    }
                )
                {
                    Visible = ProjectBuildId != null
                },
                new PostBackButtonLink("Save", () =>
                {
                    // A blank or whitespace-only URL is stored as null in the configuration rather
                    // than as an empty string.
                    config.Url = AH.NullIf(txtBuildUrl.Value?.Trim(), string.Empty);
                    // An existing build keeps its stage and its last analysis date, result and
                    // vulnerability count; only number, release, status and configuration come
                    // from the form. A null ProjectBuildId makes this a create.
                    var tryReleaseId = DB.Projects_CreateOrUpdateBuild(build?.Project_Id ?? projectId, AH.NullIf(txtReleaseNumber.Value?.Trim(), string.Empty), txtBuildNumber.Value, build?.ProjectBuildStage_Name ?? buildstage, ddlStatus.SelectedValue, config.ToPersistedObjectXml(), build?.LastAnalyzed_Date, build?.LastAnalyzed_Result_Code, build?.Vulnerability_Count, ProjectBuildId);
                    this.CloseModalWindow(refreshParent: true);
                }),
                new CloseModalButtonLink()
            )
            );
    }

    [ModalPage]
    [CanonicalUrl("/projects/builds/packages/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.ProjectModify)]
    internal sealed class EditBuildPackagesPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectBuildId { get; set; }

        /// <summary>
        /// The parameter fills ProjectBuildId, so it is a build id despite its name.
        /// </summary>
        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<EditBuildPackagesPage>(Arg(nameof(ProjectBuildId), projectReleaseId));

        protected override void CreateChildControls()
        {
            // The id is required, so zero or a negative value stops rendering before any database
            // call.
            if (this.ProjectBuildId <= 0)
                throw new ArgumentNullException(nameof(this.ProjectBuildId));

            var buildInfo = DB.Projects_GetBuildInfo(this.ProjectBuildId);
            // A build id that matches no build throws here.
            var build = buildInfo.ProjectBuilds_Extended ?? throw new ArgumentException("Invalid build ID.");
            var buildPackages = buildInfo.ProjectBuildPackages_Extended;

            this.Title = "Edit Build " + build.Build_Number + " Packages";

            // The current package URLs are kept both to fill the text area, one per line, and as
            // the baseline the Save handler compares against.
            var originalPurls = buildPackages.Select(r => r.GetPUrl()).ToList();
            var txtPurls = new AhTextArea()
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, originalPurls),
                ServerValidate = v =>
                {
                    // An empty box is valid and on save removes every package from the build.
                    if (string.IsNullOrWhiteSpace(v))
                        return true;

                    // Splitting on '\n' with trimming also drops the '\r' of Windows line endings,
                    // so each line is parsed on its own.
                    var purls = v.Split('\n', StringSplitOptions.TrimEntries);
                    foreach (var p in purls)
                    {
                        if (!PUrl.TryParse(p, out _))
                            return new ValidationResults(false, "Invalid purl: " + p);
                    }

                    return true;
                },
            };

            AhControls.Add(
                this.MainContent,
                InfoBox.Warning(
                    new P("If you need to add, remove, or change packages to this release, you can modify the package list below. This should rarely be done as packages are intended to be automatically added during the build process. See the ", PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"), " to learn more")
                ),
                new SlimFormField((LiteralHtml)"Package URLs:", txtPurls),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // All deletes and inserts share one transaction, so a change is committed
                        // only if every statement succeeds.
                        using var db = new DB.Context();
                        db.BeginTransaction();

                        var existingPurls = new List<PackageVersionId>();
                        // Empty lines are skipped here, so blank lines between entries have no
                        // effect.
                        foreach (var p in (txtPurls.Value ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            existingPurls.Add(PUrl.Parse(p));
                        }

                        // Only the difference is written. For example, original {a, b} and
                        // submitted {b, c} delete a and add c, leaving b untouched; Except also
                        // collapses duplicate lines to one.
                        var toAdd = existingPurls.Except(originalPurls);
                        var toRemove = originalPurls.Except(existingPurls);
                        // Removals run before additions within the same transaction.
                        foreach (var p in toRemove)
                        {
                            db.Projects_DeleteBuildPackage(this.ProjectBuildId, p.Id);
                        }

                        foreach (var p in toAdd)
                        {
                            db.Projects_CreateBuildPackage(this.ProjectBuildId, p.Name.Type, p.Name.Group, p.Name.Name, p.Version, (string)p.Qualifier);
                        }

                        db.CommitTransaction();
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
