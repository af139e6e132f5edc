/*
 * Serves a JSON HTTP API under /api/sca for software composition analysis. It covers listing and
 * saving projects and their builds, managing build issues and comments, importing and exporting
 * SBOM documents, and running analysis, audit, assessment and promotion actions.
 * ProcessRequestAsync strips the root path, switches on the remaining segment and then on the HTTP
 * method, and checks the caller's permission on the WebApiContext before doing any work; the
 * action endpoints also pass ValidateLimit, which depends on the license edition and the shared
 * static ScaLimiter. Responses go straight to the output stream, either through a Utf8JsonWriter
 * driven by the static Write helpers or through JsonSerializer with the source-generated
 * ScaApiJsonContext metadata. Project and build saves run in a Context transaction that is
 * committed before the response body is written.
 */
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Expressions;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;

[CanonicalRegexUrl]
internal sealed partial class ScaApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Static, so one limiter instance is shared by every request this handler type serves; it is
    /// constructed with 10 and is only consulted through ValidateLimit.
    /// </summary>
    public static readonly Limiter ScaLimiter = new(10);
    /// <summary>
    /// Its length is what ProcessRequestAsync slices off the request path, so it has to stay in
    /// step with the prefix matched by UrlRegex.
    /// </summary>
    private const string RootUrl = "/api/sca";

    /// <summary>
    /// ExplicitCapture makes the parenthesized group non-capturing; the handler reads no groups
    /// from the match and instead recomputes the sub-path from the request URL.
    /// </summary>
    [GeneratedRegex("^/api/sca(/.*)?", RegexOptions.ExplicitCapture)]
    public static partial Regex UrlRegex();

    /// <summary>
    /// Ignores the match and returns a fresh handler for each request, so no per-request state
    /// lives on a shared instance.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new ScaApiHandler();

    /// <summary>
    /// Gate for the action endpoints, keyed on the license edition. Enterprise returns before the
    /// limiter is touched, free, edge-node or invalid licenses are refused with HTTP 400, and every
    /// other edition falls through to ScaLimiter.Check, whose outcome decides whether the request
    /// continues.
    /// </summary>
    public static void ValidateLimit()
    {
        if (LicensingInformation.IsEnterpriseEdition)
            return;

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            throw new HttpException(400, "ProGet Free Edition does not support this API");

        ScaLimiter.Check();
    }

    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        // Removes the "/api/sca" prefix and any leading slashes, so "/api/sca/projects" gives
        // "projects" and "/api/sca" alone gives an empty string. A deeper path such as
        // "projects/1" matches no case below and ends in 404.
        var subUrl = context.Request.Url.AbsolutePath[RootUrl.Length..].TrimStart('/');

        // Each of the three local validators checks one permission on apiContext and throws 403;
        // the switch cases call the one that fits before they read or change anything.
        void validateCanView()
        {
            if (!apiContext.CanViewProjects())
                throw new HttpException(403, "Not authorized to view projects.");
        }

        void validateCanManage()
        {
            if (!apiContext.CanManageSbom())
                throw new HttpException(403, "Not authorized to manage projects.");
        }

        void validateCanImport()
        {
            if (!apiContext.CanUploadSbom())
                throw new HttpException(403, "Not authorized to import SBOMs.");
        }

        // Resolves the build named by the "project" and "version" arguments. The project is
        // checked before the version is read, so a request missing both gets the project error
        // first, and an unknown project or build gives 404 rather than 400. The issues and
        // comments cases use it.
        async Task<ProjectBuilds_Extended> loadReleaseAsync()
        {
            var projectName = context.Request["project"];
            if (string.IsNullOrEmpty(projectName))
                throw new HttpException(400, "Missing required argument: project");

            var proj = await DB.Projects_GetProjectAsync(projectName: projectName)
                ?? throw new HttpException(404, $"Project {projectName} not found.");

            var versionNumber = context.Request["version"];
            if (string.IsNullOrEmpty(versionNumber))
                throw new HttpException(400, "Missing required argument: version");

            return await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, versionNumber)
                ?? throw new HttpException(404, $"Project build {projectName} {versionNumber} not found.");
        }

        // Resolves the build from "project" and "version" with the same 400 and 404 rules as
        // loadReleaseAsync, then runs a ProjectBuildAnalyzer on the build's id; the analyzer is
        // disposed when the method returns, and nothing is written to the response body.
        async Task AnalyzeBuildAsync()
        {
            var projectName = context.Request["project"];
            if (string.IsNullOrEmpty(projectName))
                throw new HttpException(400, "Missing required argument: project");

            var proj = await DB.Projects_GetProjectAsync(projectName: projectName)
                ?? throw new HttpException(404, $"Project {projectName} not found.");

            var versionNumber = context.Request["version"];
            if (string.IsNullOrEmpty(versionNumber))
                throw new HttpException(400, "Missing required argument: version");

            var release = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, versionNumber)
                ?? throw new HttpException(404, $"Project release {projectName} {versionNumber} not found.");

            using var analyzer = new ProjectBuildAnalyzer();
            await analyzer.AnalyzeBuildAsync(release.ProjectBuild_Id);
        }

        // Every failed lookup here answers 400, unlike the 404s of the read endpoints. The stage
        // name is matched case-insensitively against all defined build stages.
        async Task PromoteBuildAsync()
        {
            var projectName = GetRequiredQueryArgument(context, "project");
            var buildNumber = GetRequiredQueryArgument(context, "build");
            var stageName = GetRequiredQueryArgument(context, "stage");

            var proj = await DB.Projects_GetProjectAsync(projectName: projectName)
                ?? throw new HttpException(400, "Invalid project name.");

            var build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber)
                ?? throw new HttpException(400, "Invalid build number.");

            var stage = (await DB.Projects_GetBuildStagesAsync()).FirstOrDefault(s => s.ProjectBuildStage_Name.Equals(stageName, StringComparison.OrdinalIgnoreCase))
                ?? throw new HttpException(400, "Invalid build stage.");

            await BuildMan.PromoteBuildAsync(build, stage, default);

            // Load build again to capture latest analysis results and issue counts
            build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber);
            context.Response.ContentType = "application/json";
            // The response carries the analysis fields only when the reloaded build has a
            // LastAnalyzed_Date; a build that was never analyzed produces an empty
            // BuildAnalysisData object.
            var resp = build.LastAnalyzed_Date is not null
                ? new BuildAnalysisData
                {
                    LastAnalyzedDate = build.LastAnalyzed_Date,
                    StatusCode = build.LastAnalyzed_Result_Code,
                    IssueCount = build.IssueCount,
                    UnresolvedIssueCount = build.Unresolved_Issue_Count
                }
                : new BuildAnalysisData();
            // Serializes through the source-generated ScaApiJsonContext metadata and passes the
            // request's cancellation token, so an aborted request stops the write.
            await JsonSerializer.SerializeAsync(output, resp, ScaApiJsonContext.Default.BuildAnalysisData, context.CancellationToken);
        }

        // Reports a build's stored analysis without running anything. The shape is the same as the
        // promote response plus TotalPackages, taken from the build's package count, and again it
        // is filled only when the build has been analyzed.
        async Task AuditBuildAsync()
        {
            var projectName = GetRequiredQueryArgument(context, "project");
            var buildNumber = GetRequiredQueryArgument(context, "build");

            var proj = await DB.Projects_GetProjectAsync(projectName: projectName)
                ?? throw new HttpException(400, "Invalid project name.");

            var build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber)
                ?? throw new HttpException(400, "Invalid build number.");

            var resp = build.LastAnalyzed_Date is not null
                ? new BuildAnalysisData
                {
                    LastAnalyzedDate = build.LastAnalyzed_Date,
                    StatusCode = build.LastAnalyzed_Result_Code,
                    IssueCount = build.IssueCount,
                    UnresolvedIssueCount = build.Unresolved_Issue_Count,
                    TotalPackages = build.PackageCount
                }
                : new BuildAnalysisData();
            await JsonSerializer.SerializeAsync(output, resp, ScaApiJsonContext.Default.BuildAnalysisData, context.CancellationToken);
        }

        // Takes a list of packages in the request body and answers with the vulnerabilities
        // affecting them, grouped by vulnerability, each carrying the positions of the input
        // packages it affects.
        async Task AuditPackageVulnerabilitiesAsync()
        {
            var dict = new Dictionary<PackageVulnerability, List<int>>();

            // i is the zero-based position of the current package in the input array and is
            // incremented after every package, matched or not, so the reported positions line up
            // with the caller's array.
            int i = 0;
            // The body must be a top-level JSON array; its elements are deserialized and looked up
            // one at a time as they are read.
            await foreach (var pkg in JsonSerializer.DeserializeAsyncEnumerable(context.Request.InputStream, ScaApiJsonContext.Default.AuditPackageInput, context.CancellationToken))
            {
                var pv = new PackageVersionId(new PackageNameId(pkg.Type, pkg.Name, pkg.Group), pkg.Version);
                foreach (var vuln in VulnerabilityMan.GetVulnerabilitiesForPackageVersion(pv))
                {
                    // Withdrawn vulnerabilities are skipped, so the Withdrawn field in the output
                    // is always null.
                    if (vuln.VulnerabilityInfo.Withdrawn_Date is null)
                    {
                        // When the same vulnerability key comes back for several packages, their
                        // positions collect in one list. For example, input [a, b, c] where one
                        // vulnerability affects a and c yields AffectedPackages [0, 2].
                        if (!dict.TryGetValue(vuln, out var affectedPackages))
                        {
                            affectedPackages = [];
                            dict.Add(vuln, affectedPackages);
                        }
                        affectedPackages.Add(i);
                    }
                }

                i++;
            }

            context.Response.ContentType = "application/json";
            // The Select projection is lazy and is enumerated by the serializer as it writes; the
            // whole input has been read by this point.
            await JsonSerializer.SerializeAsync(
                output,
                dict.Select(r => new AuditVulnerabilityInfo
                {
                    Id = r.Key.VulnerabilityInfo.PgvdId_Text,
                    AffectedPackages = r.Value,
                    Cve = r.Key.VulnerabilityInfo.CveId_Text,
                    Cvss = r.Key.VulnerabilityInfo.CVSSScore_Text,
                    Details = r.Key.VulnerabilityInfo.Details_Text,
                    NumericCvss = r.Key.VulnerabilityInfo.Score,
                    Published = r.Key.VulnerabilityInfo.Published_Date,
                    Severity = r.Key.VulnerabilityInfo.ScoreSeverity_Text,
                    Summary = r.Key.VulnerabilityInfo.Summary_Text,
                    Withdrawn = r.Key.VulnerabilityInfo.Withdrawn_Date
                }),
                ScaApiJsonContext.Default.IEnumerableAuditVulnerabilityInfo,
                context.CancellationToken);
        }

        // Records an assessment for the vulnerability named by "id", using the assessment type
        // named by "type" (matched case-insensitively). An optional "policy" scopes the assessment
        // to one policy, and an optional "comment" is stored on the vulnerability. "id" and "type"
        // go through GetRequiredQueryArgument, while "comment" and "policy" are read from
        // QueryString.
        async Task AssessVulnerabilityAsync()
        {
            var id = GetRequiredQueryArgument(context, "id");
            var type = GetRequiredQueryArgument(context, "type");
            var comment = context.Request.QueryString["comment"];
            var policy = context.Request.QueryString["policy"];

            // Only the vulnerability and its existing assessments are kept from the returned
            // tuple; a null vulnerability means the id is unknown and gives 400.
            var (vuln, _, asses, _, _) = await DB.PgvdVulnerabilities_GetVulnerabilityAsync(null, id);
            if (vuln is null)
                throw new HttpException(400, $"Vulnerability {id} not found.");

            var assessmentType = (await DB.AssessmentTypes_GetAssessmentTypesAsync())
                .FirstOrDefault(a => a.AssessmentType_Name.Equals(type, StringComparison.OrdinalIgnoreCase))
                ?? throw new HttpException(400, $"Assessment type {type} is not defined.");

            // Stays null when no policy is given, which then selects the assessments that carry no
            // policy.
            int? policyId = null;
            if (!string.IsNullOrEmpty(policy))
            {
                var pol = PolicyMan.AllPolicies.FirstOrDefault(p => p.Name.Equals(policy, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HttpException(400, $"Policy {policy} not found.");

                policyId = pol.Id;
            }

            // remove existing assessmetns
            foreach (var a in asses)
            {
                // Deletes only assessments with the same policy scope, null matching null, so the
                // one created below replaces any earlier one of that scope while assessments for
                // other policies stay.
                if (a.Policy_Id == policyId)
                    DB.PgvdVulnerabilities_DeleteAssessment(a.PgvdAssessments_Id);
            }

            // The assessment is attributed to the signed-in user's name when WebUserContext has
            // one, and to null otherwise.
            var assessId = await DB.PgvdVulnerabilities_CreateAssessmentAsync(vuln.Pgvd_Id, assessmentType.AssessmentType_Id, DateTime.UtcNow, null, WebUserContext.UserInfo?.Name, policyId, null, null);

            // A blank or whitespace-only comment leaves any stored comment untouched.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                await DB.PgvdVulnerabilities_CreateOrUpdateCommentAsync(vuln.Pgvd_Id, comment, WebUserContext.UserInfo?.Name, DateTime.UtcNow, null);
            }
        }

        // Declared once outside the switch because all switch sections share one declaration
        // space, and each POST case assigns it. For the same reason the cases wrap their writers
        // and locals in braces or using blocks, so names such as writer, proj and build can
        // repeat.
        JsonObject json;


        switch (subUrl)
        {
            // GET and HEAD return one project when "name" is given and all projects otherwise;
            // POST creates or updates a project from a JSON object body.
            case "projects":
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                    case "HEAD":
                        validateCanView();
                        context.Response.ContentType = "application/json";
                        // Disposing the writer at the end of the block flushes what it buffered to
                        // output.
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            var name = context.Request["name"];
                            // For HEAD the lookup still runs, so an unknown name answers 404, but
                            // no body is written; a HEAD without a name writes nothing at all.
                            if (!string.IsNullOrEmpty(name))
                            {
                                var proj = await DB.Projects_GetProjectAsync(projectName: name)
                                    ?? throw new HttpException(404, $"Project {name} not found.");

								if (context.Request.HttpMethod != "HEAD")
								    WriteProject(writer, proj);
							}
                            else if (context.Request.HttpMethod != "HEAD")
                            {
                                writer.WriteStartArray();
                                foreach (var proj in await DB.Projects_GetProjectsAsync())
                                    WriteProject(writer, proj);

                                writer.WriteEndArray();
                            }
                        }
                        break;
                    case "POST":
                        validateCanManage();
                        // A body that parses to anything other than a JSON object, such as an
                        // array, is rejected with 400.
                        json = JsonNode.Parse(context.Request.InputStream) as JsonObject
                            ?? throw new HttpException(400, "Expected JSON object.");

                        using (var db = new Context())
                        {
                            // The name lookup and the save both run on this Context, so they take
                            // part in the transaction committed below.
                            db.BeginTransaction();

                            Projects proj;
                            // An "id" selects an existing project and must exist. Otherwise "name"
                            // selects a project, and a name that matches nothing leads to a new
                            // project. A body with neither property is rejected.
                            if (json.TryGetPropertyValue("id", out var idNode))
                            {
                                var id = idNode!.GetValue<int>();
                                proj = await DB.Projects_GetProjectAsync(id)
                                    ?? throw new HttpException(400, $"Project with ID={id} does not exist. To create a new project, do not specify an ID.");
                            }
                            else if (json.TryGetPropertyValue("name", out var nameNode))
                            {
                                var name = nameNode!.GetValue<string>();
                                proj = await db.Projects_GetProjectAsync(projectName: name);
                            }
                            else
                            {
                                throw new HttpException(400, "Missing required property: \"name\".");
                            }

                            // Reached with null only from the name branch, so the "name" property
                            // exists to name the new project below.
                            proj ??= new Projects
                            {
                                Project_Name = null!
                            };

                            var config = proj.GetConfiguration();

                            // ??= keeps the stored name and description of an existing project, so
                            // on updates these JSON properties are ignored and they only fill a
                            // new project. Url and type are replaced whenever their key is
                            // present.
                            proj.Project_Name ??= (string)json["name"]!;
                            proj.Project_Description ??= (string?)json["description"];
                            if (json.ContainsKey("url"))
                                config.Url = AH.NullIf((string?)json["url"], string.Empty);

                            if (json.ContainsKey("type"))
                                config.Type = AH.NullIf((string?)json["type"], string.Empty);

                            // For a new project Project_Id is still its default here; the id
                            // returned by the save is written back so the response below reports
                            // it.
                            proj.Project_Id = (await db.Projects_CreateOrUpdateProjectAsync(
                                proj.Project_Name,
                                AH.NullIf(proj.Project_Description, string.Empty),
                                AH.NullIf(proj.Project_Owner, string.Empty),
                                config.ToPersistedObjectXml(),
                                null,
                                null,
                                AH.NullIf(proj.Project_Id, 0)))!.Value;

                            // The response is produced only after the commit completes.
                            await db.CommitTransactionAsync();

                            context.Response.ContentType = "application/json";
                            using var writer = new Utf8JsonWriter(output);
                            WriteProject(writer, proj);
                            // The status is set to 201 for updates as well as for new projects.
                            context.Response.StatusCode = StatusCodes.Status201Created;
                        }

                        break;
                    default:
                        throw new HttpException(405, "Only GET, HEAD, or POST are supported.");
                }
                break;
            // "releases" and "builds" are aliases for the same endpoints: GET and HEAD read a
            // project's builds, and POST creates or updates one.
            case "releases":
            case "builds":
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                    case "HEAD":
                        {
                            validateCanView();
                            context.Response.ContentType = "application/json";

                            using var writer = new Utf8JsonWriter(output);

                            var projectName = context.Request["project"];
                            if (string.IsNullOrEmpty(projectName))
                                throw new HttpException(400, "Missing required argument: project");

                            var proj = await DB.Projects_GetProjectAsync(projectName: projectName)
                                ?? throw new HttpException(404, $"Project {projectName} not found.");

                            var versionNumber = context.Request["version"];
                            // With a "version", that single build is written with its full info
                            // (comments, packages and vulnerabilities). Without one, every build
                            // of the project is listed in the short form, with WriteBuild given
                            // null info.
                            if (!string.IsNullOrEmpty(versionNumber))
                            {
                                var build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, versionNumber)
                                    ?? throw new HttpException(404, $"Project build {projectName} {versionNumber} not found.");

								if (context.Request.HttpMethod != "HEAD")
								    WriteBuild(writer, build, await DB.Projects_GetBuildInfoAsync(build.ProjectBuild_Id));
							}
                            else if (context.Request.HttpMethod != "HEAD")
                            {
                                writer.WriteStartArray();
                                var releases = await DB.Projects_GetBuildsAsync(proj.Project_Id);
                                foreach (var release in releases)
                                    WriteBuild(writer, release, null);

                                writer.WriteEndArray();
                            }
                        }
                        break;
                    case "POST":
                        validateCanManage();

                        json = JsonNode.Parse(context.Request.InputStream) as JsonObject
                            ?? throw new HttpException(400, "Expected JSON object.");

                        using (var db = new Context())
                        {
                            db.BeginTransaction();

                            // ReadBuildAsync validates "project" and "version" in the body and
                            // returns the existing build or null; a null result leads to a new
                            // build filled from the body.
                            var build = await ReadBuildAsync(json, db);
                            build ??= new ProjectBuilds_Extended
                            {
                                Build_Number = null!,
                                BuildStatus_Code = null!,
                                Project_Name = null!,
                                ProjectBuildStage_Name = null!
                            };

                            // A build whose stored configuration is absent or does not deserialize
                            // starts from an empty configuration.
                            if (!Persistence.TryDeserializeFromPersistedObjectXml<ProjectReleaseConfiguration>(build.ProjectBuild_Configuration, out var cfg, true))
                                cfg = new ProjectReleaseConfiguration();

                            // As with projects, an existing build keeps its version number, and
                            // the JSON "version" only names a new build.
                            build.Build_Number ??= (string)json["version"]!;

                            if (json.ContainsKey("url"))
                                cfg.Url = AH.NullIf((string?)json["url"], string.Empty);

                            // JSON true stores "A" and false stores "U", and WriteBuild reports
                            // active only for "A". When "active" is absent on a new build, the
                            // code stays null and the response says active false.
                            if (json.ContainsKey("active"))
                                build.BuildStatus_Code = (bool)json["active"]! ? "A" : "U";

                            // An empty "stage" string counts as no stage, so the next line then
                            // picks the default.
                            if (json.ContainsKey("stage"))
                                build.ProjectBuildStage_Name = AH.NullIf((string?)json["stage"], string.Empty);

                            // The default stage is the one with the lowest DisplaySequence.
                            build.ProjectBuildStage_Name ??= BuildMan.GetStages().OrderBy(b => b.Configuration.DisplaySequence).First().ProjectBuildStage_Name;

                            // The project was already validated by ReadBuildAsync on this same
                            // Context.
                            var proj = await db.Projects_GetProjectAsync(projectName: (string)json["project"]!);

                            // The stored analysis fields are passed back as loaded, so saving a
                            // build's settings keeps its last analysis result; a new build passes
                            // default values.
                            await db.Projects_CreateOrUpdateBuildAsync(
                                proj.Project_Id,
                                build.Release_Number,
                                build.Build_Number,
                                build.ProjectBuildStage_Name,
                                build.BuildStatus_Code,
                                cfg.ToPersistedObjectXml(),
                                build.LastAnalyzed_Date,
                                build.LastAnalyzed_Result_Code,
                                build.Vulnerability_Count,
                                build.ProjectBuild_Id
                            );

                            await db.CommitTransactionAsync();

                            context.Response.ContentType = "application/json";
                            using var writer = new Utf8JsonWriter(output);
                            // The response is built from the in-memory build object and has no
                            // comments or packages.
                            WriteBuild(writer, build, null);
                            context.Response.StatusCode = StatusCodes.Status201Created;
                        }

                        break;
                    default:
                        throw new HttpException(405, "Only GET, HEAD, or POST are supported.");
                }
                break;
            // Issues belong to the build named by the "project" and "version" arguments: GET lists
            // them, POST resolves one, and DELETE removes one.
            case "issues":
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                    case "HEAD":
                        validateCanView();
                        context.Response.ContentType = "application/json";
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            // The build lookup runs for HEAD too, so missing arguments or an
                            // unknown project or build still give their error codes; only the body
                            // is skipped.
                            var rel = await loadReleaseAsync();
                            if (context.Request.HttpMethod != "HEAD")
                            {
                                // Loads the full build info and uses only its issue list.
                                var issues = (await DB.Projects_GetBuildInfoAsync(rel.ProjectBuild_Id)).ProjectIssues_Extended;
                                writer.WriteStartArray();
                                foreach (var issue in issues)
                                    WriteIssue(writer, issue);

                                writer.WriteEndArray();
                            }
                        }

                        break;
                    case "POST":
                        {
                            validateCanManage();

                            var release = await loadReleaseAsync();

                            // Only the presence of "resolve" is checked, not its value.
                            if (context.Request["resolve"] == null)
                                throw new HttpException(400, "Missing required argument: resolve");

                            // A missing "number" and a non-numeric one both give this 400.
                            if (!int.TryParse(context.Request["number"], out var issueNumber))
                                throw new HttpException(400, "Missing required argument: number");

                            // The issue number is looked up within the build's project rather than
                            // within the build.
                            var issue = await DB.Projects_GetIssueAsync(release.Project_Id, issueNumber)
                                ?? throw new HttpException(404, "Issue not found.");

                            // An issue that is already resolved is left alone, so repeating the
                            // request changes nothing.
                            if (issue.ResolvedOn_Date is null)
                                await DB.Projects_ResolveIssueAsync(release.Project_Id, issue.Issue_Sequence);

                            break;
                        }
                    case "DELETE":
                        {
                            validateCanManage();

                            var deleteRelease = await loadReleaseAsync();

                            if (!int.TryParse(context.Request["number"], out var deleteIssueNumber))
                                throw new HttpException(400, "Missing required argument: number");

                            // A number that matches no issue is not an error; the request succeeds
                            // without deleting anything.
                            var deleteIssue = await DB.Projects_GetIssueAsync(deleteRelease.Project_Id, deleteIssueNumber);
                            if (deleteIssue is not null)
                                await DB.Projects_DeleteIssueAsync(deleteIssue.Project_Id, deleteIssue.Issue_Sequence);

                            break;
                        }
                    default:
                        throw new HttpException(405, "Only GET, HEAD, POST, or DELETE  are supported.");
                }
                break;
            // Comments on a build: GET lists them, POST adds or edits one from a JSON body, and
            // DELETE removes one by number.
            case "comments":
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                    case "HEAD":
                        validateCanView();
                        context.Response.ContentType = "application/json";
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            var build = await loadReleaseAsync();
                            if (context.Request.HttpMethod != "HEAD")
                            {
                                var comments = (await DB.Projects_GetBuildInfoAsync(build.ProjectBuild_Id)).ProjectBuildComments;
                                writer.WriteStartArray();
                                foreach (var comment in comments)
                                    WriteComment(writer, comment);

                                writer.WriteEndArray();
                            }
                        }
                        break;
                    case "POST":
                        validateCanManage();

                        json = JsonNode.Parse(context.Request.InputStream) as JsonObject
                            ?? throw new HttpException(400, "Expected JSON object.");

                        // Here the build comes from the JSON body's "project" and "version" rather
                        // than the query string, and it must exist (404 otherwise). No Context is
                        // passed, so ReadBuildAsync uses Context.Default.
                        var relToEdit = await ReadBuildAsync(json, null, required: true);

                        int? commentNumber = null;
                        // A "number" property that is absent or JSON null passes null; otherwise
                        // its integer value goes along with the text. An absent "comment" becomes
                        // an empty string.
                        if (json.TryGetPropertyValue("number", out var cNumNode) && cNumNode is not null)
                            commentNumber = (int)cNumNode;

                        await DB.Projects_CreateOrUpdateBuildCommentAsync(relToEdit.ProjectBuild_Id, (string?)json["comment"] ?? "", commentNumber);

                        break;
                    case "DELETE":
                        {
                            validateCanManage();

                            var build = await loadReleaseAsync();
                            // A comment number that matches nothing is ignored, but a missing or
                            // non-numeric "number" gives 400.
                            if (int.TryParse(context.Request["number"], out var commentNumber2))
                            {
                                var comment = await DB.Projects_GetBuildCommentAsync(build.ProjectBuild_Id, commentNumber2);
                                if (comment is not null)
                                    await DB.Projects_DeleteBuildCommentAsync(comment.ProjectBuild_Id, comment.Comment_Sequence);
                            }
                            else
                                throw new HttpException(400, "Missing required argument: number");

                        }
                        break;
                    default:
                        throw new HttpException(405, "Only GET, HEAD, POST, or DELETE are supported.");
                }
                break;
            // Import requires POST and the upload permission. The parser is chosen by
            // Content-Type: any type containing "/xml", such as application/xml or text/xml, goes
            // to the XML importer, and one containing "application/json" goes to the JSON
            // importer.
            case "import":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanImport();

                if (string.IsNullOrWhiteSpace(context.Request.ContentType))
                    throw new HttpException(400, "Missing Content-Type header.");

                if (context.Request.ContentType.Contains("/xml", StringComparison.OrdinalIgnoreCase))
                    await BomUtil.ImportXmlAsync(context.Request.InputStream);
                else if (context.Request.ContentType.Contains("application/json", StringComparison.OrdinalIgnoreCase))
                    await BomUtil.ImportJsonAsync(context.Request.InputStream);

                break;

            case "export":
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
                validateCanView();

                // The export helper receives the whole context and writes the response itself.
                await BomUtil.ExportAsync(context);

                break;
            // Reports the caller's three permission flags as booleans; this case runs no
            // permission check of its own.
            case "permissions":
                {
                    StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                    context.Response.ContentType = "application/json";
                    using var writer = new Utf8JsonWriter(output);
                    writer.WriteStartObject();
                    writer.WriteBoolean("canView", apiContext.CanViewProjects());
                    writer.WriteBoolean("canManage", apiContext.CanManageSbom());
                    writer.WriteBoolean("canUploadSbom", apiContext.CanUploadSbom());
                    writer.WriteEndObject();
                    break;
                }
            // Both names run the same analysis. It needs only view permission, while the other
            // action endpoints below need manage permission, and each of them also passes
            // ValidateLimit before doing any work.
            case "analyze-build":
            case "analyze-release":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanView();
                ValidateLimit();
                await AnalyzeBuildAsync();
                break;

            // The method is checked first, then the permission, then the license limit, so the
            // limiter is reached only by callers that hold the permission.
            case "audit-package-vulns":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanManage();
                ValidateLimit();
                await AuditPackageVulnerabilitiesAsync();
                break;

            case "assess":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanManage();
                ValidateLimit();
                await AssessVulnerabilityAsync();
                break;

            case "promote-build":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanManage();
                ValidateLimit();
                await PromoteBuildAsync();
                break;

            case "audit-build":
                StandardApiHandler.EnsureMethod(context, "POST");
                validateCanManage();
                ValidateLimit();
                await AuditBuildAsync();
                break;

            // Any other sub-path, including the empty one, answers 404.
            default:
                throw new HttpException(404, "API endpoint not supported.");
        }
    }

    /// <summary>
    /// Always writes id and name; type and url come from the project's configuration and are
    /// written only when set, so clients must treat those two as optional.
    /// </summary>
    private static void WriteProject(Utf8JsonWriter writer, Projects proj)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("id");
        writer.WriteNumberValue(proj.Project_Id);
        writer.WritePropertyName("name");
        writer.WriteStringValue(proj.Project_Name);
        var cfg = proj.GetConfiguration();
        if (cfg.Type != null)
        {
            writer.WritePropertyName("type");
            writer.WriteStringValue(cfg.Type);
        }
        if (cfg.Url != null)
        {
            writer.WritePropertyName("url");
            writer.WriteStringValue(cfg.Url);
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes one build as a JSON object. Without the info argument only the summary fields go out.
    /// With it, arrays of comments and packages are added, and each package carries its PURL,
    /// license ids, compliance result and the vulnerabilities that affect its version.
    /// </summary>
    private static void WriteBuild(Utf8JsonWriter writer, ProjectBuilds_Extended rel, Projects_GetBuildInfo? output = null)
    {
        writer.WriteStartObject();
        writer.WriteString("version", rel.Build_Number);
        writer.WriteBoolean("active", rel.BuildStatus_Code == "A");
        // The url field is present only when the stored configuration deserializes and has a URL.
        if (Persistence.TryDeserializeFromPersistedObjectXml<ProjectReleaseConfiguration>(rel.ProjectBuild_Configuration, out var cfg, true) && cfg.Url is not null)
            writer.WriteString("url", cfg.Url);

        // Trimming the trailing slash keeps the base URL's own slash from doubling up with the
        // page path.
        writer.WriteString("viewBuildUrl", Privobex.SDK.BaseUrl.TrimEnd('/') + BuildOverviewPage.BuildUrl(rel.ProjectBuild_Id));
        writer.WriteString("created", rel.Created_Date);
        writer.WriteString("release", rel.Release_Number);
        writer.WriteString("stage", rel.ProjectBuildStage_Name);

        if (output is not null)
        {
            writer.WriteStartArray("comments");
            foreach (var comment in output.ProjectBuildComments)
                WriteComment(writer, comment);

            writer.WriteEndArray();

			
			writer.WriteStartArray("packages");
			foreach (var package in output.ProjectBuildPackages_Extended)
			{
				writer.WriteStartObject();
				writer.WriteString("purl", package.GetPUrl().ToString());
				writer.WriteStartArray("licenses");
				// License rows are matched to a package by PackageVersion_Id; a package with none
				// gets an empty array.
				foreach (var license in output.PackageLicenses_Extended.Where(l => l.PackageVersion_Id == package.PackageVersion_Id))
				    writer.WriteStringValue(license.External_Id);

				writer.WriteEndArray();
				writer.WriteStartObject("compliance");
				// Result_Code is turned into its name by PackageAnalysisResults.GetName; detail
				// and date are optional and are left out when null.
				writer.WriteString("result", PackageAnalysisResults.GetName(package.Result_Code));
				if (package.Detail_Text is not null)
				    writer.WriteString("detail", package.Detail_Text);

				if (package.Analysis_Date is not null)
				    writer.WriteString("date", package.Analysis_Date.Value);

				writer.WriteEndObject();
				writer.WriteStartArray("vulnerabilities");

				// Joins vulnerabilities to their package-name rows on Pgvd_Id and keeps rows for
				// this package's name whose AffectedVersions range holds its version; if the
				// version can't be turned into one, the test is not true and the row drops.
				// Assessments are left-joined so that unassessed vulnerabilities survive with a
				// null assessment, and the rows are then grouped per vulnerability. Each group
				// picks an assessment for this build's project or a global one with no project and
				// no policy, and sorting Project_Id descending puts nulls last, so a project
				// assessment beats a global one.
				var vulnForPackage = output.PgvdVulnerabilities_Extended
					.Join(output.PgvdPackageNames_Extended,
						vuln => vuln.Pgvd_Id,
						vulnPackage => vulnPackage.Pgvd_Id,
						(vuln, vulnPackage) => new { vuln, vulnPackage })
					.Where(a => a.vulnPackage.PackageName_Id == package.PackageName_Id
						&& PackageVersionId.FromTable(package)?.ToVersion()?.IsInRange(a.vulnPackage.AffectedVersions) == true)
					.GroupJoin(
						output.PgvdAssessments_Extended,
						a => a.vuln.Pgvd_Id,
						assessment => assessment.Pgvd_Id,
						(a, assessmentsGroup) => new { a, assessmentsGroup })
					.SelectMany(
						a => a.assessmentsGroup.DefaultIfEmpty(),
						(a, assessment) => new { a, assessment })
					.Select(a => new { vuln = a.a.a.vuln, assessment = a.assessment })
					.GroupBy(vulnGroup => vulnGroup.vuln)
					.Select(vulnGroup => new
					{
						vuln = vulnGroup.Key,
						assessment = vulnGroup
							.Where(v => v.assessment?.Project_Id == output.ProjectBuilds_Extended.Project_Id || v.assessment?.Project_Id is null && v.assessment?.Policy_Id is null)
							.OrderByDescending(v => v.assessment?.Project_Id)
							.FirstOrDefault()?.assessment
					});

				// Each vulnerability appears once per package. Score and assessment are written
				// only when present, so a vulnerability whose assessments all belong to other
				// projects or policies is listed without an assessment.
				foreach (var vuln in vulnForPackage)
				{
					writer.WriteStartObject();
					writer.WriteString("id", vuln.vuln.PgvdId_Text);
					writer.WriteString("title", vuln.vuln.Summary_Text);
					writer.WriteString("description", vuln.vuln.Details_Text);
					if (vuln.vuln.Score is not null)
						writer.WriteNumber("score", vuln.vuln.Score.Value);

					if (vuln.assessment?.AssessmentType_Name is not null)
						writer.WriteString("assessment", vuln.assessment?.AssessmentType_Name);

					writer.WriteEndObject();
				}

				writer.WriteEndArray();

				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}

		writer.WriteEndObject();
	}

    /// <summary>
    /// "resolved" is written only as true; its absence means the issue is still open.
    /// </summary>
    private static void WriteIssue(Utf8JsonWriter writer, ProjectIssues_Extended issue)
    {
        writer.WriteStartObject();
        writer.WriteNumber("number", issue.Issue_Sequence);
        writer.WriteString("created", issue.CreatedOn_Date);
        writer.WriteString("detail", issue.Detail_Text);
        writer.WriteString("purl", issue.GetPUrl().ToString());
        if (issue.ResolvedOn_Date is not null)
            writer.WriteBoolean("resolved", true);

        writer.WriteEndObject();
    }

    /// <summary>
    /// The number written here is the value that the comment DELETE endpoint's "number" argument
    /// looks up.
    /// </summary>
    private static void WriteComment(Utf8JsonWriter writer, ProjectBuildComments comment)
    {
        writer.WriteStartObject();
        writer.WriteNumber("number", comment.Comment_Sequence);
        writer.WriteString("by", comment.CommentedBy_User_Name);
        writer.WriteString("date", comment.CommentedOn_Date);
        writer.WriteString("comment", comment.Comment_Text);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads "project" and "version" from a JSON body. Queries run on db when it is given, so they
    /// share its transaction, and on Context.Default otherwise. An absent property or an unknown
    /// project gives 400, and an unknown build returns null, or 404 when required is true.
    /// </summary>
    private static async Task<ProjectBuilds_Extended?> ReadBuildAsync(JsonObject obj, Context? db = null, bool required = false)
    {
        if (!obj.TryGetPropertyValue("project", out var projectNameNode))
            throw new HttpException(400, "Missing required property: \"project\".");

        var projectName = projectNameNode!.GetValue<string>();

        var proj = await (db ?? Context.Default).Projects_GetProjectAsync(projectName: projectName)
			?? throw new HttpException(400, "Invalid project name.");

		if (!obj.TryGetPropertyValue("version", out var versionNumberNode))
			throw new HttpException(400, "Missing required property: \"version\".");

		var versionNumber = versionNumberNode!.GetValue<string>();

		var build = await (db ?? Context.Default).Projects_GetBuildByProjectAsync(proj.Project_Id, versionNumber);
        if (required && build == null)
            throw new HttpException(404, $"Build not found.");

		return build;
    }

    /// <summary>
    /// Null and empty both count as missing, and the 400 message names the argument, for example
    /// "Missing required query argument: stage".
    /// </summary>
    private static string GetRequiredQueryArgument(AhHttpContext context, string argumentName)
    {
        var value = context.Request[argumentName];
        if (string.IsNullOrEmpty(value))
            throw new HttpException(400, "Missing required query argument: " + argumentName);

        return value;
    }
}
