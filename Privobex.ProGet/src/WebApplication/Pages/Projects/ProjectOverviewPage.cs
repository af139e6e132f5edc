/*
 * Shows one project: a banner with its description, links for settings, builds and SBOM import, an
 * SCA badge box, and a timeline of its builds by stage. A missing project gives a 404. The badge
 * URL is absolute when a base URL is configured or a request is available, and is assembled from
 * configuration or the request's forwarded headers. The nested timeline shows empty stages when
 * there are no builds. When more than five builds all sit in the "Build" stage, it shows a
 * promotion prompt instead. Otherwise it groups the builds under their stages.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

[PageTitle("Project Overview")]
[CanonicalUrl("/projects/project")]
[SecuredTaskRequired(ProGetSecuredTask.BuildViewResults)]
internal sealed class ProjectOverviewPage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }

    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<ProjectOverviewPage>(Arg(nameof(ProjectId), projectId));

    protected override void CreateChildControls()
    {
        if (this.Project.Value == null)
            throw new HttpException(404, $"Project (ID={this.ProjectId}) not found.");

        // Set before the banner is built, because the banner reads this.Title.
        this.Title = this.Project.Value.Project_Name + " Overview";
        // Computed once and reused for the heading image, the code sample and the preview image.
        var badgeUrl = GetBadgeUrl(this.Project.Value.Project_Name!);

        this.MainContent.AhAdd(
            new ProGetBanner(this.Title, new WebApplication.Controls.MarkdownTextElement(this.Project.Value.Project_Description ?? string.Empty))
            {
                {"Projects", ListProjectsPage.BuildUrl(null)},
            },
            new ContentContainer()
            {
                new ActionButtonContainer(
                    new MultiButtonLink(
                        new A(CreateOrEditProjectPage.BuildUrl(this.ProjectId), "Project Settings").ToModalLink(),
                        new A(CreateOrEditBuildPage.BuildUrl(null, this.ProjectId), "Create Build").ToModalLink().ToSecuredLink(ProGetSecuredTask.BuildEdit),
                        new A(ImportSbomPage.BuildUrl(), "Import SBOM").ToModalLink().ToSecuredLink(ProGetSecuredTask.FeedEdit)
                    )
                ),
                new CuteInfoBox(
                    new H2("Create an SCA Badge ", new Img(badgeUrl) { Style = "vertical-align: middle; position: unset;", Visible = false}),
                    new SimplePageControl(
                        new P(
                            "Show ",
                            this.Project.Value.Project_Name!,
                            "'s compliance status by adding a ProGet SCA badge to your site. ",
                            "Just simply create an HTML image with ",
                            new Element("code", badgeUrl),
                            " as the sourrce."
                        ),
                        new P(new Img(badgeUrl) { Style = "vertical-align: middle; position: unset;"})
                    ),
                    "package-approval.svg"
                ),
                new TitledContainer(
                    new TitledContainerHeading(
                        "Active Builds",
                        new A(ListBuildsPage.BuildUrl(this.ProjectId!.Value), "all builds")
                    ),
                    new ProjectBuildsTimeline(this.ProjectId!.Value)
                )
            }
        );
    }

    /// <summary>
    /// Picks a base URL in order: the configured BaseUrl, then a URL rebuilt from the current
    /// request, then a bare "/" when there is no request. Each result ends in exactly one slash.
    /// </summary>
    private static string GetBadgeUrl(string projectName)
    {
        string baseUrl;
        if (string.IsNullOrEmpty(ProGetConfig.Web.BaseUrl))
        {
            var request = AhHttpContext.Current?.Request;
            if (request != null)
            {
                var url = request.Url;

                var forwardedHost = request.Headers["X-Forwarded-Host"];
                // An absent or unparsable port header falls back to the request's own port, or to the
                // scheme's default port when a forwarded host or scheme is present.
                var forwardedPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                var forwardedProto = request.Headers["X-Forwarded-Proto"];

                // Forwarded host and scheme headers are preferred, and CoalesceString falls back
                // to the request's own values.
                var host = AH.CoalesceString(forwardedHost, url.Host);
                var scheme = AH.CoalesceString(forwardedProto, url.Scheme);
                // Example: with no forwarded headers and a request on port 8624, the port stays
                // 8624. With only a forwarded host and no port header, it becomes -1, which
                // UriBuilder treats as the scheme's default.
                var port = forwardedPort ?? (string.IsNullOrEmpty(forwardedHost) && string.IsNullOrEmpty(forwardedProto) ? url.Port : -1);

                var builder = new UriBuilder(scheme, host, port);

                // Optional: remove explicit default ports
                if (builder.Uri.IsDefaultPort)
                    builder.Port = -1;

                // Example: https on 443 counts as the default port, so the port is dropped and the
                // result has no ":443".
                baseUrl = builder.ToString();

                if (!baseUrl.EndsWith("/"))
                    baseUrl += "/";
            }
            else
            {
                // Without a request context, the badge URL is root-relative.
                baseUrl = "/";
            }
        }
        else
        {
            // A configured value ending in several slashes is trimmed and given back one.
            baseUrl = ProGetConfig.Web.BaseUrl!.TrimEnd('/') + '/';
        }

        // EscapeDataString encodes spaces, ampersands and similar characters, so the project name
        // stays a single query value.
        return $"{baseUrl}project/status/badge.svg?projectName={Uri.EscapeDataString(projectName)}";
    }

    /// <summary>
    /// Timeline of stages, each listing the project's builds currently in that stage.
    /// </summary>
    private sealed class ProjectBuildsTimeline : WebApplication.Controls.Timeline5
    {
        public ProjectBuildsTimeline(int projectId)
        {
            var builds = DB.Projects_GetBuilds(projectId);
            var stages = BuildMan.GetStages();

            // show the new stages in this case
            if (builds.Count == 0)
            {
                // Each stage is added with an empty list, so the stage layout shows even before
                // the first build.
                foreach (var stage in stages)
                    this.Add(new(stage, []));
            }
            else
            {
                // Requires at least six builds, all with the stage name exactly "Build" in a
                // case-sensitive match. With five or fewer, or with any other stage present, the
                // normal timeline is used.
                if (builds.Count > 5
                    && builds.All(b => b.ProjectBuildStage_Name == "Build"))
                {
#pragma warning disable IDE0305 // Simplify collection initialization
                    // Recommends the build with the highest id. builds is non-empty here, so the
                    // MaxBy result is not null.
                    var build = builds.MaxBy(b => b.ProjectBuild_Id)!;
                    this.Controls.Add(
                        new CuteInfoBox(
                            "Let's use Multiple Stages!",
                            new SimplePageControl(
                                "You currently have ",
                                new A(ListBuildsPage.BuildUrl(projectId), $"{builds.Count} active builds"),
                                " but they are all in the \"Build\" stage. By promoting a build into a new stage, you can see issues per environment, etc. How about promoting one build to see what it's like?",
                                new ActionButtonContainer(new ButtonLink(PromoteBuildPage.BuildUrl(build.ProjectBuild_Id), "Promote Build #" + build.Build_Number).ToModalLink())
                            ),
                            "run-shield.svg"
                        )
                    );

                    // Returns before any stage is added, so in this case the timeline holds only
                    // the info box.
                    return;
#pragma warning restore IDE0305 // Simplify collection initialization
                }

                // Builds are matched to stages by exact name. A build whose stage name matches no
                // listed stage appears under none of them.
                foreach (var stage in stages)
                {
                    this.Add(
                        new(
                            stage,
                            builds.Where(b => b.ProjectBuildStage_Name == stage.ProjectBuildStage_Name).ToList()
                        )
                    );
                }
            }
        }
    }
}
