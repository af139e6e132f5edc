/*
 * Serves a JSON HTTP API for projects, builds, issues, comments, SBOM import and export, and
 * vulnerability audits, selected by the path segment after the root URL and then by HTTP method.
 * ProcessRequestAsync is the dispatcher: it reads the route, checks permissions through local
 * functions that capture the per-request API context, and either handles the request inline or
 * passes those checks as delegates to static helpers. The Write* methods stream entities through a
 * Utf8JsonWriter over the response stream. Paid-feature endpoints also call ValidateLimit, which
 * shares one static limiter across every request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.Security.Scoring;
using Privobex.Serialization;
using static Privobex.ProGet.Data.DB;
using static Privobex.ProGet.Data.DB.Outputs;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;

using Web = Privobex.Web;

using Projects = Privobex.ProGet.Data.Tables.Projects;

[Web.PageFree.CanonicalRegexUrl]
internal sealed partial class ScaApiHandler : ProGetApiKeySecuredHandler, Web.IPageFreeRegexHandler
{
    /// <summary>
    /// Static, so every request to the analysis and audit endpoints shares this one limiter through
    /// ValidateLimit.
    /// </summary>
    public static readonly Limiter ScaLimiter = new(10);
    /// <summary>
    /// Its length is sliced off the request path to get the route, so it must match the prefix that
    /// UrlRegex accepts.
    /// </summary>
    private const string RootUrl = "/api/sca";

    [GeneratedRegex(@"^/api/sca(/.*)?", RegexOptions.ExplicitCapture)]
    public static partial Regex UrlRegex();

    /// <summary>
    /// Enterprise edition skips all limiting, Free, edge-node or invalid licenses are refused with
    /// 400, and every other edition goes through the shared limiter. The order matters: the
    /// Enterprise check must come first so it never reaches the limiter.
    /// </summary>
    public static void ValidateLimit()
    {
        if (LicensingInformation.IsEnterpriseEdition)
            return;

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            throw new Web.HttpException(400, "ProGet Free Edition does not support this API");

        ScaLimiter.Check();
    }

    /// <summary>
    /// Holds no state of its own, so a new handler is built for each match and the match itself is
    /// not used.
    /// </summary>
    static Web.IHttpAsyncHandler Web.IPageFreeRegexHandler.Create(Match match) => new ScaApiHandler();

    protected override async Task ProcessRequestAsync(
        Web.AhHttpContext context,
        Stream output,
        WebApiContext apiContext)
    {
        // Takes everything after the root prefix and trims leading slashes, so "/api/sca/projects"
        // becomes "projects". A bare "/api/sca" gives an empty route, which falls to the default
        // 404 case. AbsolutePath excludes the query string, so arguments never affect the route.
        string route = context.Request.Url.AbsolutePath[RootUrl.Length..].TrimStart('/');

        switch (route)
        {
            case "projects":
                switch (context.Request.HttpMethod)
                {
                    case "GET" or "HEAD":
                        // The content type is set before the lookups run, so it is in place even
                        // when a HEAD request writes no body.
                        context.Response.ContentType = "application/json";

                        using (var writer = new Utf8JsonWriter(output))
                        {
                            // With a name, a single project object is returned. Without one, an
                            // array of every project the key can view is returned.
                            if (context.Request["name"] is { Length: > 0 } projectName)
                            {
                                var project = await DB.Projects_GetProjectAsync(null, projectName)
                                    ?? throw new Web.HttpException(404, $"Project {projectName} not found.");
                                // Checked against the project's own feed group, so a key scoped to
                                // other groups gets 403 rather than the project.
                                ValidateView(project.FeedGroup_Id);

                                // HEAD still runs the lookup and the permission check, so its
                                // status code matches GET, but it writes no JSON.
                                if (context.Request.HttpMethod != "HEAD")
                                {
                                    WriteProject(writer, project);
                                }
                            }
                            else if (context.Request.HttpMethod != "HEAD")
                            {
                                writer.WriteStartArray();

                                var projects = await DB.Projects_GetProjectsAsync();
                                foreach (var project in projects)
                                {
                                    // Projects the key cannot view are skipped silently rather
                                    // than failing the whole listing.
                                    if (apiContext.CanViewProjects(project.FeedGroup_Id))
                                    {
                                        WriteProject(writer, project);
                                    }
                                }

                                writer.WriteEndArray();
                            }
                        }

                        break;

                    case "POST":
                        // The body must be one JSON object. Any other JSON value is rejected with
                        // 400 before a database context is opened.
                        if (JsonNode.Parse(context.Request.InputStream) is not JsonObject obj)
                            throw new Web.HttpException(400, "Expected JSON object.");

                        using (var db = new Context())
                        {
                            // Group creation and the project save share this transaction, so a
                            // later 400 (for example an unknown feed) throws before
                            // CommitTransactionAsync runs.
                            db.BeginTransaction();

                            Projects data = null;

                            // "id" takes precedence over "name". An id must point to an existing
                            // project, while a name that matches nothing leads to creating a new
                            // project.
                            if (obj.TryGetPropertyValue("id", out var pId))
                            {
                                var id = (int)pId!;
                                data = await db.Projects_GetProjectAsync(id)
                                    ?? throw new Web.HttpException(400, $"Project with ID={id} does not exist. To create a new project, do not specify an ID.");
                                ValidateManage(data.FeedGroup_Id);
                            }
                            else if (obj.TryGetPropertyValue("name", out var pName))
                            {
                                var name = pName.GetValue<string>();
                                data = await db.Projects_GetProjectAsync(null, name);
                                // For a new project data is null, so the manage check runs with a
                                // null feed group.
                                ValidateManage(data?.FeedGroup_Id);
                            }
                            else
                            {
                                throw new Web.HttpException(400, "Missing required property: \"name\".");
                            }

                            int? feedGroupId = null;
                            // Group names match case-insensitively. An unknown name creates the
                            // group, which needs manage rights with no group (null), while an
                            // existing group needs manage rights on that group.
                            if (obj.TryGetPropertyValue("group", out var pGroup))
                            {
                                var groupName = pGroup.GetValue<string>();
                                var existingGroup = db.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                                if (existingGroup != null)
                                {
                                    ValidateManage(existingGroup.FeedGroup_Id);
                                    feedGroupId = existingGroup.FeedGroup_Id;
                                }
                                else
                                {
                                    ValidateManage(null);
                                    feedGroupId = await db.FeedGroups_CreateOrUpdateGroupAsync(groupName);
                                }
                            }

                            List<int>? feedIds = null;
                            // "feeds" counts only when it is a JSON array. Each entry must name a
                            // known feed, and the first unknown name aborts the request with 400.
                            if (obj.TryGetPropertyValue("feeds", out var pFeedNames) && pFeedNames.GetValueKind() == JsonValueKind.Array)
                            {
                                feedIds = [];

                                foreach (string feedName in pFeedNames.AsArray().Select(f => f.GetValue<string>()))
                                {
                                    var feed = FeedCache.GetFeed(feedName) ?? throw new Web.HttpException(400, "Invalid feed: " + feedName);
                                    feedIds.Add(feed.Feed_Id);
                                }
                            }

                            // A new project starts with a null name so the ??= below fills it from
                            // the request body.
                            data ??= new() { Project_Name = null };

                            // Built from the stored record before the url and type overrides, so
                            // settings that are not named in the request keep their stored values.
                            var config = ProjectConfiguration.FromData(data);

                            // ??= only fills values that are still null. An existing project keeps
                            // its stored name and description even if the body sends new ones. A
                            // new project takes both from the body.
                            data.Project_Name ??= (string)obj["name"]!;
                            data.Project_Description ??= (string)obj["description"]!;

                            // Overridden only when the key is present, so omitting "url" or "type"
                            // leaves the stored setting as it is.
                            if (obj.ContainsKey("url"))
                                config.Url = AH.NullIf((string)obj["url"]!, string.Empty);

                            if (obj.ContainsKey("type"))
                                config.Type = AH.NullIf((string)obj["type"]!, string.Empty);

                            // The returned id is stored back into data so the JSON reply carries
                            // the id of a newly created project. feedGroupId falls back to the
                            // project's current group when "group" was omitted. Feed ids are
                            // joined with commas, so [3, 7] becomes "3,7", and null is passed when
                            // "feeds" was absent.
                            data.Project_Id = (await db.Projects_CreateOrUpdateProjectAsync(
                                data.Project_Name,
                                AH.NullIf(data.Project_Description, string.Empty),
                                AH.NullIf(data.Project_Owner, string.Empty),
                                config.ToPersistedObjectXml(),
                                feedGroupId ?? data.FeedGroup_Id,
                                null,
                                feedIds != null ? string.Join(',', feedIds) : null,
                                AH.NullIf(data.Project_Id, 0)
                            ))!.Value;

                            await db.CommitTransactionAsync();

                            context.Response.ContentType = "application/json";
                            using (var writer = new Utf8JsonWriter(output))
                            {
                                // The reply is built from the in-memory data just saved, not from
                                // a fresh read.
                                WriteProject(writer, data);
                                context.Response.StatusCode = 201;
                            }
                        }

                        break;

                    case "DELETE":
                        // Deletion is keyed by name only. An empty or missing name is a 400.
                        if (context.Request["name"] is not { Length: > 0 } projectNameToDelete)
                            throw new Web.HttpException(400, "Missing required argument: name");

                        var projectToDelete = await DB.Projects_GetProjectAsync(null, projectNameToDelete);
                        // A name that matches nothing is checked with a null group and then
                        // treated as done, so deleting a missing project succeeds without an
                        // error.
                        ValidateManage(projectToDelete?.FeedGroup_Id);

                        if (projectToDelete != null)
                        {
                            await DB.Projects_DeleteProjectAsync(projectToDelete.Project_Id);
                        }

                        break;

                    default:
                        throw new Web.HttpException(405, "Only GET, HEAD, POST, or DELETE are supported.");
                }
                break;

            // "builds" and "releases" are aliases and share every branch below.
            case "builds" or "releases":
                switch (context.Request.HttpMethod)
                {
                    case "GET" or "HEAD":
                        context.Response.ContentType = "application/json";

                        using (var writer = new Utf8JsonWriter(output))
                        {
                            // A project is always required here. When "version" is also given, a
                            // single build with its full details (comments and packages) is
                            // returned. Otherwise every build of the project is listed in summary
                            // form.
                            if (context.Request["project"] is not { Length: > 0 } projectName)
                                throw new Web.HttpException(400, "Missing required argument: project");

                            var project = await DB.Projects_GetProjectAsync(null, projectName)
                                ?? throw new Web.HttpException(404, $"Project {projectName} not found.");
                            ValidateView(project.FeedGroup_Id);

                            if (context.Request["version"] is { Length: > 0 } versionNumber)
                            {
                                var build = await DB.Projects_GetBuildByProjectAsync(project.Project_Id, versionNumber)
                                    ?? throw new Web.HttpException(404, $"Project build {projectName} {versionNumber} not found.");

                                if (context.Request.HttpMethod != "HEAD")
                                {
                                    WriteBuild(writer, build, await DB.Projects_GetBuildInfoAsync(build.ProjectBuild_Id));
                                }
                            }
                            else if (context.Request.HttpMethod != "HEAD")
                            {
                                writer.WriteStartArray();

                                var builds = await DB.Projects_GetBuildsAsync(project.Project_Id);
                                foreach (var build in builds)
                                {
                                    // Listing passes no build info, so these entries carry no
                                    // comments or packages arrays.
                                    WriteBuild(writer, build);
                                }

                                writer.WriteEndArray();
                            }
                        }

                        break;

                    case "POST":
                        if (JsonNode.Parse(context.Request.InputStream) is not JsonObject obj)
                            throw new Web.HttpException(400, "Expected JSON object.");

                        using (var db = new Context())
                        {
                            db.BeginTransaction();

                            // Looks the build up inside the open transaction. A missing or unknown
                            // project is a 400, but a missing build yields null and leads to
                            // creating one.
                            var data = await ReadBuildAsync(obj, db);
                            ValidateManage(data?.FeedGroup_Id);

                            // New builds start with null fields so the ??= and optional overrides
                            // below decide their values.
                            data ??= new() { Build_Number = null, BuildStatus_Code = null, Project_Name = null, ProjectBuildStage_Name = null };

                            // With throwOnError set, malformed stored configuration throws. A
                            // false result gets a fresh configuration object.
                            if (!Persistence.TryDeserializeFromPersistedObjectXml<ProjectReleaseConfiguration>(data.ProjectBuild_Configuration, out var config, throwOnError: true))
                                config = new();

                            data.Build_Number ??= (string)obj["version"]!;

                            if (obj.ContainsKey("url"))
                                config.Url = AH.NullIf((string)obj["url"]!, string.Empty);

                            // "active" maps true to status "A" and false to "U". When the key is
                            // absent the stored status is kept, and a new build keeps null.
                            if (obj.ContainsKey("active"))
                                data.BuildStatus_Code = (bool)obj["active"]! ? "A" : "U";

                            if (obj.ContainsKey("stage"))
                                data.ProjectBuildStage_Name = AH.NullIf((string)obj["stage"]!, string.Empty);

                            // A build with no stage gets the stage with the lowest
                            // DisplaySequence. For example, with stages at sequences 2 and 1, the
                            // stage at sequence 1 is chosen.
                            data.ProjectBuildStage_Name ??= BuildMan.GetStages().OrderBy(b => b.Configuration.DisplaySequence).First().ProjectBuildStage_Name;

                            // Reads the project again by name to get the id that the save needs.
                            var projType = await db.Projects_GetProjectAsync(null, (string)obj["project"]!);

                            // The analysis fields and the release number are passed through
                            // unchanged, so saving from this endpoint does not touch analysis
                            // results.
                            await db.Projects_CreateOrUpdateBuildAsync(
                                projType.Project_Id,
                                data.Release_Number,
                                data.Build_Number,
                                data.ProjectBuildStage_Name,
                                data.BuildStatus_Code,
                                config.ToPersistedObjectXml(),
                                data.LastAnalyzed_Date,
                                data.LastAnalyzed_Result_Code,
                                data.Vulnerability_Count,
                                data.ProjectBuild_Id
                            );

                            await db.CommitTransactionAsync();

                            context.Response.ContentType = "application/json";
                            using (var writer = new Utf8JsonWriter(output))
                            {
                                WriteBuild(writer, data);
                                context.Response.StatusCode = 201;
                            }
                        }

                        break;

                    case "DELETE":
                        if (context.Request["project"] is not { Length: > 0 } projName)
                            throw new Web.HttpException(400, "Missing required argument: project");

                        // Unlike project deletion, a missing project here is a 404, and manage
                        // rights are checked on that project's group.
                        var projTypeToDelete = await DB.Projects_GetProjectAsync(null, projName)
                            ?? throw new Web.HttpException(404, $"Project {projName} not found.");
                        ValidateManage(projTypeToDelete.FeedGroup_Id);

                        // "version" is passed as given. If it matches no build, nothing is deleted
                        // and the request still succeeds.
                        var buildToDelete = await DB.Projects_GetBuildByProjectAsync(projTypeToDelete.Project_Id, context.Request["version"]);
                        if (buildToDelete != null)
                        {
                            await DB.Projects_DeleteBuildAsync(buildToDelete.ProjectBuild_Id);
                        }
                        break;

                    default:
                        throw new Web.HttpException(405, "Only GET, HEAD, POST, or DELETE are supported.");
                }
                break;

            case "issues":
                switch (context.Request.HttpMethod)
                {
                    case "GET" or "HEAD":
                        context.Response.ContentType = "application/json";
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            // GetBuildAsync throws when the project or build is missing, so build
                            // is not null past this point.
                            var build = await GetBuildAsync();
                            ValidateView(build?.FeedGroup_Id);

                            if (context.Request.HttpMethod != "HEAD")
                            {
                                // Issues come from the build info query, which belongs to the
                                // build even though the issues themselves are keyed by project.
                                var info = await DB.Projects_GetBuildInfoAsync(build.ProjectBuild_Id);

                                writer.WriteStartArray();
                                foreach (var i in info.ProjectIssues_Extended)
                                {
                                    WriteIssue(writer, i);
                                }
                                writer.WriteEndArray();
                            }
                        }

                        break;

                    case "POST":
                        {
                            var build = await GetBuildAsync();
                            ValidateManage(build?.FeedGroup_Id);

                            // Only the presence of "resolve" is checked, not its value.
                            if (context.Request["resolve"] == null)
                                throw new Web.HttpException(400, "Missing required argument: resolve");

                            if (!int.TryParse(context.Request["number"], out int issueNumber))
                                throw new Web.HttpException(400, "Missing required argument: number");

                            // Issue numbers belong to the project, so the lookup uses the build's
                            // project id.
                            var issue = await DB.Projects_GetIssueAsync(build.Project_Id, issueNumber) ?? throw new Web.HttpException(404, "Issue not found.");
                            // Resolving an issue that is already resolved is a no-op, so repeating
                            // the call does not change the stored resolution.
                            if (issue.ResolvedOn_Date == null)
                            {
                                await DB.Projects_ResolveIssueAsync(build.Project_Id, issue.Issue_Sequence);
                            }
                        }
                        break;

                    case "DELETE":
                        {
                            var build = await GetBuildAsync();
                            ValidateManage(build?.FeedGroup_Id);

                            if (!int.TryParse(context.Request["number"], out int issueNumber))
                                throw new Web.HttpException(400, "Missing required argument: number");

                            var issue = await DB.Projects_GetIssueAsync(build.Project_Id, issueNumber);
                            // A number that matches no issue is a no-op rather than an error.
                            if (issue is not null)
                            {
                                await DB.Projects_DeleteIssueAsync(issue.Project_Id, issue.Issue_Sequence);
                            }
                        }
                        break;

                    default:
                        throw new Web.HttpException(405, "Only GET, HEAD, POST, or DELETE  are supported.");
                }
                break;

            case "comments":
                switch (context.Request.HttpMethod)
                {
                    case "GET" or "HEAD":
                        context.Response.ContentType = "application/json";
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            var build = await GetBuildAsync();
                            ValidateView(build?.FeedGroup_Id);

                            if (context.Request.HttpMethod != "HEAD")
                            {
                                var info = await DB.Projects_GetBuildInfoAsync(build.ProjectBuild_Id);

                                writer.WriteStartArray();
                                foreach (var i in info.ProjectBuildComments)
                                {
                                    WriteComment(writer, i);
                                }
                                writer.WriteEndArray();
                            }
                        }

                        break;

                    case "POST":
                        if (JsonNode.Parse(context.Request.InputStream) is not JsonObject obj)
                            throw new Web.HttpException(400, "Expected JSON object.");
                        {
                            // With required set, a missing build is a 404. Project and version
                            // come from the JSON body, not from query arguments.
                            var build = await ReadBuildAsync(obj, required: true);
                            ValidateManage(build?.FeedGroup_Id);

                            int? num = null;
                            // An absent or JSON-null "number" passes null to the create-or-update
                            // call. A present number is cast to int.
                            if (obj.TryGetPropertyValue("number", out var pNum) && pNum != null)
                                num = (int)pNum;

                            // A missing or null "comment" is sent as an empty string.
                            await DB.Projects_CreateOrUpdateBuildCommentAsync(build.ProjectBuild_Id, (string)obj["comment"] ?? "", num);
                        }
                        break;

                    case "DELETE":
                        {
                            var build = await GetBuildAsync();
                            ValidateManage(build?.FeedGroup_Id);

                            if (!int.TryParse(context.Request["number"], out int num))
                                throw new Web.HttpException(400, "Missing required argument: number");

                            // Comment numbers belong to the build, and an unknown number deletes
                            // nothing.
                            var comment = await DB.Projects_GetBuildCommentAsync(build.ProjectBuild_Id, num);
                            if (comment is not null)
                            {
                                await DB.Projects_DeleteBuildCommentAsync(comment.ProjectBuild_Id, comment.Comment_Sequence);
                            }
                        }
                        break;

                    default:
                        throw new Web.HttpException(405, "Only GET, HEAD, POST, or DELETE are supported.");
                }
                break;

            case "import":
                // EnsureMethod rejects other methods before any body is read.
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");

                if (string.IsNullOrWhiteSpace(context.Request.ContentType))
                    throw new Web.HttpException(400, "Missing Content-Type header.");

                // Matching "/xml" covers both application/xml and text/xml. The JSON branch needs
                // the full application/json token.
                if (context.Request.ContentType.Contains("/xml", StringComparison.OrdinalIgnoreCase))
                {
                    // ValidateUpload is passed as a callback, so the importer checks upload rights
                    // against whichever feed group the imported SBOM resolves to.
                    await BomUtil.ImportXmlAsync(context.Request.InputStream, ValidateUpload);
                }
                else if (context.Request.ContentType.Contains("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    await BomUtil.ImportJsonAsync(context.Request.InputStream, ValidateUpload);
                }
                break;

            case "export":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                // Export gets the view check as a callback and writes its own response through the
                // context.
                await BomUtil.ExportAsync(context, ValidateView);
                break;
            case "permissions":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                context.Response.ContentType = "application/json";
                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartObject();
                    // Called without a feed group, so these flags describe the key's general
                    // rights rather than any one project's.
                    writer.WriteBoolean("canView", apiContext.CanViewProjects());
                    writer.WriteBoolean("canManage", apiContext.CanManageSbom());
                    writer.WriteBoolean("canUploadSbom", apiContext.CanUploadSbom());
                    writer.WriteEndObject();
                }
                break;

            case "analyze-build" or "analyze-release":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");

                // The limit applies to analysis only after the method check, so a wrong method is
                // rejected before the limiter sees it.
                ScaApiHandler.ValidateLimit();

                await AnalyzeBuildAsync(context, ValidateView);
                break;

            case "audit-package-vulns":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");

                // The permission check runs before the limiter check, so a key without assess
                // rights gets 403 before the limiter is reached.
                ValidateAssessVulnerabilities();

                ScaApiHandler.ValidateLimit();

                await AuditPackageVulnerabilitiesAsync(context, output);
                break;

            case "assess":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");

                ValidateAssessVulnerabilities();

                ScaApiHandler.ValidateLimit();

                await AssessVulnerabilityAsync(context);
                break;

            case "promote-build":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");
                // Manage rights are not checked here. PromoteBuildAsync checks them through the
                // delegate once it has found the project's group.
                ScaApiHandler.ValidateLimit();

                await PromoteBuildAsync(context, output, ValidateManage);
                break;

            case "audit-build":
                Web.Handlers.Api.StandardApiHandler.EnsureMethod(context, "POST");
                ScaApiHandler.ValidateLimit();

                await AuditBuildAsync(context, output, ValidateManage);
                break;

            default:
                throw new Web.HttpException(404, "API endpoint not supported.");
        }

        // The local validators capture this request's apiContext, which is how the static helpers
        // check permissions without holding the context themselves. Each one turns a denial into a
        // 403.
        void ValidateView(int? feedGroupId)
        {
            if (!apiContext.CanViewProjects(feedGroupId))
                throw new Web.HttpException(403, "Not authorized to view projects.");
        }

        void ValidateManage(int? feedGroupId)
        {
            if (!apiContext.CanManageSbom(feedGroupId))
                throw new Web.HttpException(403, "Not authorized to manage projects.");
        }

        void ValidateAssessVulnerabilities()
        {
            if (!apiContext.CanAssessVulnerabilities())
                throw new Web.HttpException(403, "Not authorized to assess vulnerabilities.");
        }

        void ValidateUpload(int? feedGroupId)
        {
            if (!apiContext.CanUploadSbom(feedGroupId))
                throw new Web.HttpException(403, "Not authorized to import SBOMs.");
        }

        // Shared by the issues and comments routes. Failures are reported in a fixed order: a
        // missing project argument (400), an unknown project (404), a missing version (400), then
        // an unknown build (404).
        async Task<ProjectBuilds_Extended> GetBuildAsync()
        {
            if (context.Request["project"] is not { Length: > 0 } projectName)
                throw new Web.HttpException(400, "Missing required argument: project");

            var project = await DB.Projects_GetProjectAsync(null, projectName)
                ?? throw new Web.HttpException(404, $"Project {projectName} not found.");

            if (context.Request["version"] is not { Length: > 0 } versionNumber)
                throw new Web.HttpException(400, "Missing required argument: version");

            var build = await DB.Projects_GetBuildByProjectAsync(project.Project_Id, versionNumber)
                ?? throw new Web.HttpException(404, $"Project build {projectName} {versionNumber} not found.");

            return build;
        }
    }

    /// <summary>
    /// "type" and "url" come from the project configuration and are left out entirely when null,
    /// rather than written as JSON null.
    /// </summary>
    private static void WriteProject(Utf8JsonWriter writer, Projects proj)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("id");
        writer.WriteNumberValue(proj.Project_Id);
        writer.WritePropertyName("name");
        writer.WriteStringValue(proj.Project_Name);

        var config = ProjectConfiguration.FromData(proj);

        if (config.Type != null)
        {
            writer.WritePropertyName("type");
            writer.WriteStringValue(config.Type);
        }

        if (config.Url != null)
        {
            writer.WritePropertyName("url");
            writer.WriteStringValue(config.Url);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// The output argument is optional. Without it the build is written as a summary. With it,
    /// comments and packages are added, and each package carries its licenses, compliance result
    /// and matching vulnerabilities.
    /// </summary>
    private static void WriteBuild(Utf8JsonWriter writer, ProjectBuilds_Extended rel, Projects_GetBuildInfo output = null)
    {
        writer.WriteStartObject();
        writer.WriteString("version", rel.Build_Number);
        // Any status other than "A", including null, is reported as inactive.
        writer.WriteBoolean("active", rel.BuildStatus_Code == "A");

        // A false return leaves config null, which the ?. below handles by leaving out "url".
        Persistence.TryDeserializeFromPersistedObjectXml<ProjectReleaseConfiguration>(rel.ProjectBuild_Configuration, out var config, throwOnError: true);
        if (config?.Url != null)
            writer.WriteString("url", config.Url);

        // The trailing slash is trimmed from the base URL before the build page path is appended,
        // so a base URL ending in '/' is not joined with a doubled slash.
        writer.WriteString("viewBuildUrl", SDK.BaseUrl.TrimEnd('/') + BuildOverviewPage.BuildUrl(rel.ProjectBuild_Id));
        writer.WriteString("created", rel.Created_Date);
        writer.WriteString("release", rel.Release_Number);
        writer.WriteString("stage", rel.ProjectBuildStage_Name);

        if (output != null)
        {
            writer.WriteStartArray("comments");
            foreach (var comment in output.ProjectBuildComments)
            {
                WriteComment(writer, comment);
            }
            writer.WriteEndArray();

            writer.WriteStartArray("packages");
            foreach (var package in output.ProjectBuildPackages_Extended)
            {
                writer.WriteStartObject();
                writer.WriteString("purl", package.GetPUrl().ToString());

                writer.WriteStartArray("licenses");
                // Licenses are stored for the whole build and are matched to this package by its
                // package version id.
                foreach (var license in output.PackageLicenses_Extended.Where(l => l.PackageVersion_Id == package.PackageVersion_Id))
                {
                    writer.WriteStringValue(license.External_Id);
                }
                writer.WriteEndArray();

                writer.WriteStartObject("compliance");
                writer.WriteString("result", PackageAnalysisResults.GetName(package.Result_Code));
                if (package.Detail_Text != null)
                    writer.WriteString("detail", package.Detail_Text);
                if (package.Analysis_Date != null)
                    writer.WriteString("date", (DateTime)package.Analysis_Date);
                writer.WriteEndObject();

                writer.WriteStartArray("vulnerabilities");
                var packageVersionId = PackageVersionId.FromTable(package);
                var packageVersion = packageVersionId.ToVersion();
                // Walks the build's full vulnerability list once per package, keeping only the
                // entries whose package name matches and whose affected range includes this exact
                // version.
                foreach (var curVuln in VulnerabilityMan.EnumerateVulnerabilitiesForBuild(rel.ProjectBuild_Id))
                {
                    if (curVuln.Packages.Any(p => p.NameId == packageVersionId.Name && p.AffectedVersions.IsVersionAffected(packageVersion)))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("id", curVuln.PgvdId);
                        writer.WriteString("title", curVuln.Summary);
                        writer.WriteString("description", curVuln.Details);

                        // The risk profile is resolved for the build's project, so the category
                        // can differ between projects for the same vulnerability.
                        var pvrs = curVuln.GetPvrsCategory(PolicyMan.GetRiskProfile(projectId: rel.Project_Id));
                        // "score" is written only when the vulnerability has CVSS scores, while
                        // "category" is always written.
                        if (curVuln.CvssScores.Length != 0)
                            writer.WriteNumber("score", pvrs.CvssScore.BaseScore);
                        writer.WriteNumber("category", pvrs.Category);

                        // Looks up the assessment with a null first argument and the project id.
                        // The assessment field is left out when none applies.
                        var assessment = curVuln.GetAssessment(null, rel.Project_Id);
                        if (assessment != null)
                            writer.WriteString("assessment", assessment.Name);

                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
    }

    private static void WriteIssue(Utf8JsonWriter writer, ProjectIssues_Extended issue)
    {
        writer.WriteStartObject();
        writer.WriteNumber("number", issue.Issue_Sequence);
        writer.WriteString("created", issue.CreatedOn_Date);
        writer.WriteString("detail", issue.Detail_Text);
        writer.WriteString("purl", issue.GetPUrl().ToString());
        // "resolved" appears only as true. Unresolved issues leave the property out rather than
        // writing false.
        if (issue.ResolvedOn_Date != null)
            writer.WriteBoolean("resolved", true);

        writer.WriteEndObject();
    }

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
    /// Shared by the builds POST, which passes its transaction context, and the comments POST,
    /// which passes none and so uses Context.Default. An unknown project is a 400 here rather than
    /// a 404.
    /// </summary>
    private static async Task<ProjectBuilds_Extended> ReadBuildAsync(JsonObject obj, Context db = null, bool required = false)
    {
        if (!obj.TryGetPropertyValue("project", out var pProject))
            throw new Privobex.Web.HttpException(400, "Missing required property: \"project\".");
        var projectName = pProject.GetValue<string>();
        var project = await (db ?? Context.Default).Projects_GetProjectAsync(null, projectName) ?? throw new Privobex.Web.HttpException(400, "Invalid project name.");

        if (!obj.TryGetPropertyValue("version", out var pRel))
            throw new Privobex.Web.HttpException(400, "Missing required property: \"version\".");
        var version = pRel.GetValue<string>();

        var data = await (db ?? Context.Default).Projects_GetBuildByProjectAsync(project.Project_Id, version);

        // required decides whether a missing build throws 404 or returns null so the caller can
        // create one.
        return data ?? (required ? throw new Privobex.Web.HttpException(404, "Build not found.") : null);
    }

    /// <summary>
    /// Needs only view rights, not manage rights. The view check runs before the version argument
    /// is validated, so a key without access gets 403 even when the version is missing.
    /// </summary>
    private static async Task AnalyzeBuildAsync(Web.AhHttpContext context, Action<int?> validateView)
    {
        if (context.Request["project"] is not { Length: > 0 } projectName)
            throw new Privobex.Web.HttpException(400, "Missing required argument: project");

        var project = await DB.Projects_GetProjectAsync(null, projectName)
            ?? throw new Privobex.Web.HttpException(404, $"Project {projectName} not found.");
        validateView(project.FeedGroup_Id);

        if (context.Request["version"] is not { Length: > 0 } versionNumber)
            throw new Privobex.Web.HttpException(400, "Missing required argument: version");

        var build = await DB.Projects_GetBuildByProjectAsync(project.Project_Id, versionNumber)
            ?? throw new Privobex.Web.HttpException(404, $"Project release {projectName} {versionNumber} not found.");

        // Passes the default cancellation token, so the analysis is not tied to the request's
        // cancellation.
        await ProjectBuildAnalyzer.AnalyzeBuildAsync(build.ProjectBuild_Id, default);
    }

    private static async Task PromoteBuildAsync(Web.AhHttpContext context, Stream output, Action<int?> validateManage)
    {
        // All three query arguments are required, and each one missing gives a 400 that names it.
        var projectName = GetRequiredQueryArgument(context, "project");
        var buildNumber = GetRequiredQueryArgument(context, "build");
        var stageName = GetRequiredQueryArgument(context, "stage");

        var proj = await DB.Projects_GetProjectAsync(null, projectName) ?? throw new Privobex.Web.HttpException(400, "Invalid project name.");
        validateManage(proj.FeedGroup_Id);

        var build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber) ?? throw new Privobex.Web.HttpException(400, "Invalid build number.");
        // Stage names match case-insensitively against every defined stage, and an unknown stage
        // is a 400.
        var stage = (await DB.Projects_GetBuildStagesAsync()).FirstOrDefault(s => s.ProjectBuildStage_Name.Equals(stageName, StringComparison.OrdinalIgnoreCase))
            ?? throw new Privobex.Web.HttpException(400, "Invalid build stage.");

        await BuildMan.PromoteBuildAsync(build, stage, default);

        // Reads the build again after promotion so the reply reflects any analysis results that
        // promotion changed.
        build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber);

        context.Response.ContentType = "application/json";
        // A build that was never analyzed produces an empty BuildAnalysisData, so the counts are
        // not reported. Serialization uses the source-generated context.
        await JsonSerializer.SerializeAsync(
            output,
            build.LastAnalyzed_Date == null
            ? new BuildAnalysisData()
            : new BuildAnalysisData
            {
                LastAnalyzedDate = build.LastAnalyzed_Date,
                StatusCode = build.LastAnalyzed_Result_Code,
                IssueCount = build.IssueCount,
                UnresolvedIssueCount = build.Unresolved_Issue_Count,
                TotalPackages = build.PackageCount
            },
            ScaApiJsonContext.Default.BuildAnalysisData,
            cancellationToken: context.CancellationToken
        );
    }

    /// <summary>
    /// Returns the same analysis summary as PromoteBuildAsync without changing the build. It still
    /// requires manage rights on the project's group.
    /// </summary>
    private static async Task AuditBuildAsync(Web.AhHttpContext context, Stream output, Action<int?> validateManage)
    {
        var projectName = GetRequiredQueryArgument(context, "project");
        var buildNumber = GetRequiredQueryArgument(context, "build");

        var proj = await DB.Projects_GetProjectAsync(null, projectName) ?? throw new Privobex.Web.HttpException(400, "Invalid project name.");
        validateManage(proj.FeedGroup_Id);

        var build = await DB.Projects_GetBuildByProjectAsync(proj.Project_Id, buildNumber) ?? throw new Privobex.Web.HttpException(400, "Invalid build number.");

        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(
            output,
            build.LastAnalyzed_Date == null
            ? new BuildAnalysisData()
            : new BuildAnalysisData
            {
                LastAnalyzedDate = build.LastAnalyzed_Date,
                StatusCode = build.LastAnalyzed_Result_Code,
                IssueCount = build.IssueCount,
                UnresolvedIssueCount = build.Unresolved_Issue_Count,
                TotalPackages = build.PackageCount
            },
            ScaApiJsonContext.Default.BuildAnalysisData,
            cancellationToken: context.CancellationToken
        );
    }

    /// <summary>
    /// Reads the body as a JSON array of packages, streamed one element at a time, and groups the
    /// results by vulnerability. Each vulnerability lists the zero-based positions of the input
    /// packages it affects.
    /// </summary>
    private static async Task AuditPackageVulnerabilitiesAsync(Web.AhHttpContext context, Stream output)
    {
        // Keyed by the vulnerability object, so two results are merged only when the dictionary
        // treats them as equal keys.
        Dictionary<PgvdVulnerability, List<int>> results = [];

        int index = 0;
        // One risk profile is used for the whole request, with no project attached.
        var riskProfile = PolicyMan.GetRiskProfile();

        await foreach (var item in JsonSerializer.DeserializeAsyncEnumerable<AuditPackageInput>(context.Request.InputStream, ScaApiJsonContext.Default.AuditPackageInput, context.CancellationToken))
        {
            var packageRef = new PackageVersionId(new(item.Type, item.Name, item.Group), item.Version);
            foreach (var vuln in VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(packageRef))
            {
                if (!results.TryGetValue(vuln, out var indexes))
                {
                    indexes = [];
                    results.Add(vuln, indexes);
                }

                // Example: with inputs [A, B, C] where vulnerability V affects A and C, V's list
                // becomes [0, 2].
                indexes.Add(index);
            }

            // The index advances for every input element, including ones with no vulnerabilities,
            // so positions stay aligned with the request array.
            index++;
        }

        context.Response.ContentType = "application/json";
        // The query is lazy and runs while the response is being serialized.
        await JsonSerializer.SerializeAsync(
            output,
            from r in results
            let vuln = r.Key
            let pgvuln = vuln as ProGetVulnerability
            let pvrs = new PvrsCategory(vuln.CvssScores.FirstOrDefault(), riskProfile, vuln.Cwes, vuln.Category5Indicator)
            let assessment = vuln.GetAssessment(null)
            select new AuditVulnerabilityInfo
            {
                // Severity and Assessment are filled only for ProGetVulnerability instances and
                // stay null for other vulnerability types. The PVRS category is built from the
                // first CVSS score, or the default value when there is none.
                Id = vuln.PgvdId,
                AffectedPackages = r.Value,
                Summary = r.Key.Summary,
                Published = vuln.Published,
                Details = vuln.Details,
                Cve = vuln.CveId,
                Cvss = pvrs.CvssScore?.ToString(),
                NumericCvss = pvrs.CvssScore?.BaseScore,
                Severity = pgvuln?.GlobalSeverityCode,
                Pvrs = pvrs.Category,
                Assessment = pgvuln?.GlobalAssessmentType
            },
            ScaApiJsonContext.Default.IEnumerableAuditVulnerabilityInfo,
            cancellationToken: context.CancellationToken
        );
    }

    /// <summary>
    /// Records a global assessment that is not tied to a project: "id" and "type" are required
    /// arguments, while "comment" and "policy" are optional and read only from the query string.
    /// </summary>
    private static async Task AssessVulnerabilityAsync(Web.AhHttpContext context)
    {
        var vulnId = GetRequiredQueryArgument(context, "id");
        var type = GetRequiredQueryArgument(context, "type");
        var comment = context.Request.QueryString["comment"];
        string policy = context.Request.QueryString["policy"];

        // Only ProGetVulnerability entries can be assessed. An unknown id, or one that resolves to
        // another vulnerability type, is a 404.
        var pgvuln = VulnerabilityMan.GetVulnerability(vulnId) as ProGetVulnerability
            ?? throw new Privobex.Web.HttpException(404, $"Vulnerability {vulnId} not found.");

        // Inactive assessment types are included, and names match case-insensitively.
        var assessmentType = (await DB.PgvdAssessmentTypes_GetPgvdAssessmentTypesAsync(IncludeInactive_Indicator: true)).FirstOrDefault(a => a.AssessmentType_Name.Equals(type, StringComparison.OrdinalIgnoreCase))
            ?? throw new Privobex.Web.HttpException(400, $"Assessment type {type} is not defined.");

        int? policyId = null;
        // A missing or empty policy leaves policyId null. A named policy must exist, matched
        // case-insensitively, or the request fails with 400.
        if (!string.IsNullOrEmpty(policy))
        {
            var p = PolicyMan.AllPolicies.FirstOrDefault(p => p.Name.Equals(policy, StringComparison.OrdinalIgnoreCase))
                ?? throw new Privobex.Web.HttpException(400, $"Policy {policy} not found.");

            policyId = p.Id;
        }

        // An assessment type with Expiration_Days set expires that many days from now in UTC. For
        // example, 30 gives an expiry 30 days out, while null days means no expiry.
        DB.PgvdAssessments_AssessVulnerability(
            pgvuln.PgvdId,
            policyId,
            Project_Id: null,
            assessmentType.AssessmentType_Id,
            assessmentType?.Expiration_Days is int days ? DateTime.UtcNow.AddDays(days) : null,
            WebUserContext.UserInfo?.Name
        );

        // A blank or whitespace-only comment is not stored.
        if (!string.IsNullOrWhiteSpace(comment))
        {
            await DB.PgvdComments_CreateOrUpdateCommentAsync(pgvuln.PgvdId, comment, WebUserContext.UserInfo?.Name, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Reads through the request indexer and treats null and empty the same way, answering 400 with
    /// the argument name.
    /// </summary>
    private static string GetRequiredQueryArgument(Web.AhHttpContext context, string argumentName)
    {
        var argumentValue = context.Request[argumentName];
        if (string.IsNullOrEmpty(argumentValue))
            throw new Web.HttpException(400, "Missing required query argument: " + argumentName);

        return argumentValue;
    }
}
