/*
 * Renders a modal form for creating or editing a project build, and a nested modal for editing
 * that build's package list. Both pages read their IDs from the query string, build controls in
 * CreateChildControls and write to the database only inside postback Save handlers, which then
 * close the modal and refresh the parent page. For an existing build, the main form also lists its
 * imported SBOMs. Each SBOM row links to the DownloadSbom Ajax method and carries a DeleteSbom
 * button. The stored SBOM bytes are treated as Brotli-compressed and are decompressed for clients
 * that cannot accept Brotli.
 */
using System.IO.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Create Build")]
[CanonicalUrl("/projects/builds/edit")]
[SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
internal sealed class CreateOrEditBuildPage : ProGetSimplePage, IScopedByFeedGroup
{
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectBuildId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Resolving the feed group needs a database lookup, so it is deferred until FeedGroupId is
    /// first read and then cached for this page instance.
    /// </summary>
    private readonly System.Lazy<int?> feedGroupId;
    public int? FeedGroupId => feedGroupId.Value;

    public CreateOrEditBuildPage()
    {
        this.feedGroupId = new System.Lazy<int?>(this.GetFeedGroupId);
    }

    /// <summary>
    /// Both arguments are optional here, but CreateChildControls throws unless at least one of them
    /// is present.
    /// </summary>
    public static string BuildUrl(int? projectBuildId = null, int? projectId = null)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditBuildPage>(
            Arg(nameof(ProjectBuildId), projectBuildId),
            Arg(nameof(ProjectId), projectId)
        );
    }

    protected override void CreateChildControls()
    {
        // Editing needs ProjectBuildId and creating needs ProjectId, so a request with neither
        // cannot be served.
        if (ProjectId == null && ProjectBuildId == null)
        {
            throw new InvalidOperationException("ProjectBuildId or ProjectId is required");
        }

        var build = ProjectBuildId != null ? DB.Projects_GetBuild(ProjectBuildId) : null;
        // A new build starts from an empty configuration, so the Save handler can set the URL the
        // same way in both modes.
        var config = build?.Configuration ?? new();

        if (build != null)
        {
            this.Title = "Edit Build " + build.Build_Number;
        }

        // When editing, the build's own project wins over any ProjectId in the query string.
        var projectId = build?.Project_Id ?? this.ProjectId;
        var projects = DB.Projects_GetProjects();

        var txtBuildNumber = new AhTextInput
        {
            MaxLength = 200,
            Value = build?.Build_Number,
            Required = true
        };

        var txtReleaseNumber = new AhTextInput
        {
            MaxLength = 200,
            Value = build?.Release_Number,
        };

        var txtBuildUrl = new AhTextInput
        {
            MaxLength = 200,
            Placeholder = "e.g. https://ci.example/applications/myapp/builds/build?buildId=10123...",
            Value = config.Url
        };

        var ddlStatus = new Select(
            new Option("Active", "A"),
            new Option("Archived", "U")
        )
        {
            SelectedValue = build?.BuildStatus_Code
        };

        // A build number counts as taken only within the same project and the same release number,
        // where a blank release is looked up as null. The build being edited is excluded, so
        // saving build 7 with its unchanged number "1.0" does not collide with itself.
        txtBuildNumber.ServerValidate = val =>
        {
            var other = DB.Projects_GetBuilds(projectId, releaseNumber: txtReleaseNumber.Value?.Trim().NullIf(string.Empty))
                .FirstOrDefault(b => (b.Build_Number == val) && (build == null || build.ProjectBuild_Id != b.ProjectBuild_Id));

            return (other == null) ? true : new ValidationResults(false, "Build Number already in use");
        };

        // New builds are placed in the stage with the lowest DisplaySequence. First() throws if no
        // stages exist, so at least one stage must be defined.
        var buildstage = BuildMan.GetStages().OrderBy(b => b.Configuration.DisplaySequence).First().ProjectBuildStage_Name;
        this.MainContent.Add(
            new SlimFormField("Build stage:", buildstage),
            new SlimFormField("Build number:", txtBuildNumber),
            new SlimFormField("Release number:", txtReleaseNumber),
            new SlimFormField("Status:", ddlStatus)
            {
                HelpText = "Indicates that this Build is actively in development anymore or is deployed somewhere."
            },
            new SlimFormField("Build URL:", txtBuildUrl)
            {
                Category = "SBOM Settings",
                HelpText = "This is exported as part of a SBOM document"
            }
        );

        if (build != null)
        {
            var sboms = DB.Projects_GetBuildSboms(ProjectBuildId)
                .OrderByDescending(s => s.Upload_Date);
            var sbomTable = new AhTable(
                new AhTableHeaderRow("Uploaded Date", "File Type", ""),
                []
            )
            {
                ID = "sboms"
            };
            foreach (var sbom in sboms)
            {
                // The link URL carries the SBOM id in the "id" query argument, which DownloadSbom
                // parses. UpdateOnClose on the delete button redraws this table after a deletion.
                sbomTable.AddRow(new AhTableRow(
                    new PopupHyperlink(Ajax.GetUrl(DownloadSbom) + $"?id={sbom.ProjectBuildSbom_Id}", sbom.Upload_Date.FormatUtcDateTime(DateTimeFormat.Full)),
                    sbom.Format_Code switch
                    {
                        "X" => "XML",
                        "J" => "JSON",
                        _ => "unknown"
                    },
                    new AhTableCell(new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteSbom, sbom.ProjectBuildSbom_Id), "Are you sure you want to delete this imported SBOM? This will not remove the packages that were added during import.")
                    {
                        UpdateOnClose = sbomTable
                    })
                ));
            }

            // A single placeholder row spans all three columns so an empty table still shows a
            // message.
            if (sbomTable.Body.Rows.Count == 0)
            {
                sbomTable.AddRow(new AhTableRow(
                    new AhTableCell(new I("There are no SBOM files to show.")) { ColumnSpan = 3 }
                ));
            }

            this.MainContent.Add(new SlimFormField("Imported SBOM:", sbomTable)
            {
                Category = "SBOM Settings"
            });
        }

        // The Delete and Edit Packages URLs are built even when creating a build, with an id of 0.
        // Their container is then hidden through Visible, so those links are never shown in that
        // case.
        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        DeleteBuildPage.BuildUrl(this.ProjectBuildId!.GetValueOrDefault()),
                        "Delete Build..."
                    )
                    {
                        Color = ButtonColor.Red,
                        Solid = true
                    },
                    new ButtonLink(
                        EditBuildPackagesPage.BuildUrl(this.ProjectBuildId!.GetValueOrDefault()),
                        "Edit Packages..."
                    )
                    {
                        Color = ButtonColor.Blue
                    }
                )
                {
                    Visible = this.ProjectBuildId != null
                },
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // A blank URL is stored as null rather than as an empty string.
                        config.Url = txtBuildUrl.Value?.Trim().NullIf(string.Empty);

                        // An existing build keeps its stored stage, while a new one gets the first
                        // stage. The last-analyzed fields and the vulnerability count are passed
                        // back from the loaded build. A null ProjectBuild_Id means the call
                        // creates a new build.
                        var status = DB.Projects_CreateOrUpdateBuild(
                            build?.Project_Id ?? ProjectId,
                            txtReleaseNumber.Value?.Trim().NullIf(string.Empty),
                            txtBuildNumber.Value,
                            build?.ProjectBuildStage_Name ?? buildstage,
                            ddlStatus.SelectedValue,
                            config.ToPersistedObjectXml(),
                            LastAnalyzed_Date: build?.LastAnalyzed_Date,
                            LastAnalyzed_Result_Code: build?.LastAnalyzed_Result_Code,
                            Vulnerability_Count: build?.Vulnerability_Count,
                            ProjectBuild_Id: this.ProjectBuildId
                        );

                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
    private static void DeleteSbom(int sbomId)
    {
        DB.Projects_DeleteBuildSbom(sbomId);
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.viewPackages)]
    private static async Task DownloadSbom(AhHttpContext context)
    {
        // A missing or non-numeric id is rejected before any lookup is made.
        if (!int.TryParse(context.Request.QueryString["id"], out var sbomId))
        {
            throw new InvalidOperationException("Cannot find Software Bill Of Materials");
        }

        var sbom = await DB.Projects_GetBuildSbomAsync(sbomId) ?? throw new HttpException(404, "Cannot find Software Bill Of Materials");
        // The format code picks the content type and the filename header; unknown codes fall back
        // to text.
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

        // If the client accepts Brotli, the stored compressed bytes are sent as they are with
        // Content-Encoding br. Content-Length is then the compressed length, and output is
        // unbuffered.
        if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Brotli))
        {
            context.Response.AppendHeader("Content-Encoding", "br");
            context.Response.BufferOutput = false;
            context.Response.AppendHeader("Content-Length", sbom.OribinalSbom_Bytes.Length.ToString());
            await context.Response.OutputStream.WriteAsync(sbom.OribinalSbom_Bytes, context.CancellationToken);
        }
        else
        {
            // Otherwise the stored bytes are decompressed on the fly into the response, and no
            // Content-Length is set.
            using (var brotli = new BrotliStream(new MemoryStream(sbom.OribinalSbom_Bytes, false), CompressionMode.Decompress))
            {
                await brotli.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
            }
        }
    }

    /// <summary>
    /// A build id takes precedence over a project id. The result is null when neither is given or
    /// the record is not found.
    /// </summary>
    private int? GetFeedGroupId()
    {
        if (ProjectBuildId != null)
        {
            return DB.Projects_GetBuild(ProjectBuildId)?.FeedGroup_Id;
        }

        if (ProjectId !=  null)
        {
            return DB.Projects_GetProject(ProjectId)?.FeedGroup_Id;
        }

        return null;
    }

    /// <summary>
    /// Edits a build's packages as one package URL per line and applies only the difference from
    /// the current list.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/projects/builds/packages/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
    internal sealed class EditBuildPackagesPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectBuildId { get; set; }

        public static string BuildUrl(int projectReleaseId)
        {
            return HttpArgumentProvider.BuildUrl<EditBuildPackagesPage>(Arg(nameof(ProjectBuildId), projectReleaseId));
        }

        protected override void CreateChildControls()
        {
            // ProjectBuildId is a required query argument, so an id of zero or less is treated as
            // missing.
            if (this.ProjectBuildId <= 0)
            {
                throw new ArgumentNullException(nameof(ProjectBuildId));
            }

            var info = DB.Projects_GetBuildInfo(this.ProjectBuildId);
            var build = info.ProjectBuilds_Extended ?? throw new ArgumentException("Invalid build ID.");
            var packages = info.ProjectBuildPackages_Extended;
            this.Title = "Edit Build " + build.Build_Number + " Packages";

            // The current packages are kept as their parsed package URLs so that Save can diff
            // them against the edited text.
            var originalPurls = packages.Select(r => r.GetPUrl()).ToList();
            var txtPurls = new AhTextArea
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, originalPurls),
                ServerValidate = (v) =>
                {
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        return true;
                    }

                    // Trimming each entry also strips the carriage return left by CRLF line
                    // endings, so Windows-style text still parses.
                    var packageList = v.Split('\n', StringSplitOptions.TrimEntries);
                    foreach (var purl in packageList)
                    {
                        if(!PUrl.TryParse(purl, out var pid))
                        {
                            return new ValidationResults(false, "Invalid purl: " + purl);
                        }
                    }

                    return true;
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P(
                        "If you need to add, remove, or change packages to this release, you can modify the package list below. This should rarely be done as packages are intended to be automatically added during the build process. See the ",
                        PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"), " to learn more"
                    )
                ),
                new SlimFormField("Package URLs:", txtPurls),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // All deletes and inserts run inside one transaction, and the commit
                            // happens only after both loops finish.
                            using (var context = new DB.Context())
                            {
                                context.BeginTransaction();
                                var pidList = new List<PackageVersionId>();
                                // Blank lines are dropped here, so an empty text area yields an
                                // empty list and removes every package.
                                var packageList = (txtPurls.Value ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                                foreach (var purl in packageList)
                                {
                                    pidList.Add((PackageVersionId)PUrl.Parse(purl));
                                }

                                // Both sets are computed with Except before any change is made.
                                // For example, original {a, b} and edited {b, c} add c and remove
                                // a, and b is left untouched. Except also drops duplicate lines.
                                var purlsToAdd = pidList.Except(originalPurls);
                                var purlsToRemove = originalPurls.Except(pidList);

                                foreach (var purl in purlsToRemove)
                                {
                                    context.Projects_DeleteBuildPackage(ProjectBuildId, purl.Id);
                                }


                                foreach (var package in purlsToAdd)
                                {
                                    context.Projects_CreateBuildPackage(ProjectBuildId, package.Name.Type, package.Name.Group, package.Name.Name, package.Version, package.Qualifier);
                                }

                                context.CommitTransaction();
                                this.CloseModalWindow(true);
                            }
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
