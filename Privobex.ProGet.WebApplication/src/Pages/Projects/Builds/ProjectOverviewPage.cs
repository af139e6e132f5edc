/*
 * Shows one project's overview: a banner with its description, action links, instructions for an
 * SCA status badge, and a timeline of its active builds grouped by stage. CreateChildControls
 * loads the project first and answers 404 when it is missing. It then builds the badge URL from
 * configuration or from the current request. The timeline control queries builds and stages itself
 * in its constructor. It then shows either empty stage columns, a prompt to use multiple stages,
 * or builds sorted into their stage columns.
 */
using System;
using System.Linq;
using Privobex.AppCore;
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Project Overview")]
[CanonicalUrl("/projects/project")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectsView)]
internal sealed class ProjectOverviewPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }

    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<ProjectOverviewPage>(
        Arg(nameof(ProjectId), projectId)
    );


    protected override void CreateChildControls()
    {
        var project = DB.Projects_GetProject(this.ProjectId, null)
            ?? throw new HttpException(404, $"Project (ID={this.ProjectId}) not found.");

        this.Title = project.Project_Name + " Overview";

        var badgeUrl = GetBadgeUrl(project.Project_Name);

        // Create Build is wrapped as a secured link for ProjectsBuildsWrite and Import SBOM for
        // ApplicationAccessAdmin, while Project Settings carries no extra task check here.
        this.MainContent.AhAdd(
            new ProGetBanner(
                this.Title,
                new MarkdownTextElement(project.Project_Description ?? string.Empty)
            ).Add("Projects", ListProjectsPage.BuildUrl()),
            new ContentContainer(
                new ActionButtonContainer(
                    new MultiButtonLink(
                        new A(CreateOrEditProjectPage.BuildUrl(this.ProjectId), "Project Settings")
                            .ToModalLink(),
                        new A(CreateOrEditBuildPage.BuildUrl(null, this.ProjectId), "Create Build")
                            .ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.ProjectsBuildsWrite),
                        new A(ImportSbomPage.BuildUrl(), "Import SBOM")
                            .ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.ApplicationAccessAdmin)
                    )
                ),
                new CuteInfoBox(
                    new H2("Create an SCA Badge ", new Img(badgeUrl) { Style = "vertical-align: middle; position: unset;", Visible = false }),
                    new SimplePageControl(
                        new P(
                            "Show ",
                            project.Project_Name,
                            "'s compliance status by adding a ProGet SCA badge to your site. ",
                            "Just simply create an HTML image with ",
                            new Element("code", badgeUrl),
                            " as the sourrce."
                        ),
                        new P(
                            new Img(badgeUrl) { Style = "vertical-align: middle; position: unset;" }
                        )
                    ),
                    "package-approval.svg"
                ),
                new TitledContainer(
                    new TitledContainerHeading(
                        "Active Builds",
                        new A(ListBuildsPage.BuildUrl(this.ProjectId), "all builds")
                    ),
                    new ProjectBuildsTimeline(this.ProjectId)
                )
            )
        );
    }

    /// <summary>
    /// Builds an absolute badge URL when possible so it can be copied into another site; the
    /// configured base URL wins, then the current request, then a root-relative path.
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

                // The forwarded headers take part so that, behind a reverse proxy, the URL uses
                // the host, port and scheme the client saw rather than the internal ones.
                var forwardHost = request.Headers["X-Forwarded-Host"];
                var forwardPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                var forwardProto = request.Headers["X-Forwarded-Proto"];

                var host = AH.CoalesceString(forwardHost, url.Host);
                var proto = AH.CoalesceString(forwardProto, url.Scheme);
                // forwardPort is nullable; when it is null the request URL's own port is used.
                var port = forwardPort ?? url.Port;

                var ub = new UriBuilder(proto, host, port);
                // Setting the port to -1 makes UriBuilder leave it out, so https on 443 or http on
                // 80 gives no ":port" part, while http on 8080 keeps ":8080".
                if (ub.Uri.IsDefaultPort)
                    ub.Port = -1;

                baseUrl = ub.ToString();

                // Guarantees exactly one slash before the badge path is appended.
                if(!baseUrl.EndsWith("/"))
                    baseUrl += "/";
            }
            else
            {
                // Without a request there is no host to use, so the badge path becomes
                // root-relative.
                baseUrl = "/";
            }
        }
        else
        {
            // TrimEnd followed by a single slash normalizes any number of trailing slashes, so a
            // configured value ending in "//" and one ending in none both end in exactly one.
            baseUrl = ProGetConfig.Web.BaseUrl.TrimEnd('/') + "/";
        }

        // EscapeDataString keeps names with spaces or symbols intact in the query, e.g. "My App"
        // becomes "My%20App".
        return baseUrl + "project/status/badge.svg?projectName=" + Uri.EscapeDataString(projectName);
    }

    private sealed class ProjectBuildsTimeline : Timeline5
    {
        public ProjectBuildsTimeline(int projectId)
        {
            var builds = DB.Projects_GetBuilds(ProjectId: projectId);
            var stages = BuildMan.GetStages();

            // With no builds, every stage still gets an empty item, so the timeline shows all
            // stage columns.
            if (builds.Count == 0)
            {
                foreach (var stage in stages)
                {
                    this.Add(new Timeline5Item(stage, []));
                }
            }
            else
            {
                // More than five builds, all in the "Build" stage, replace the timeline with a
                // promotion prompt. Exactly five builds, or any build in another stage, fall
                // through to the normal timeline. The name test is an exact, case-sensitive
                // comparison.
                if (builds.Count > 5 && builds.All(b => b.ProjectBuildStage_Name == "Build"))
                {
                    // The build with the highest ProjectBuild_Id is offered for promotion, and its
                    // Build_Number is shown on the button.
                    var maxBuild = builds.MaxBy(b => b.ProjectBuild_Id);

                    this.Controls.Add(
                        new CuteInfoBox(
                            "Let's use Multiple Stages!",
                            new SimplePageControl(
                                "You currently have ",
                                new A(ListBuildsPage.BuildUrl(projectId), $"{builds.Count} active builds"),
                                " but they are all in the \"Build\" stage. By promoting a build into a new stage, you can see issues per environment, etc. How about promoting one build to see what it's like?",
                                new ActionButtonContainer(
                                    new ButtonLink(PromoteBuildPage.BuildUrl(maxBuild.ProjectBuild_Id), "Promote Build #" + maxBuild.Build_Number).ToModalLink()
                                )
                            ),
                            "run-shield.svg"
                        )
                    );
                }
                else
                {
                    // Builds are grouped by exact stage-name match, so a build whose stage name
                    // matches none of the returned stages does not appear; items follow the order
                    // of GetStages.
                    foreach (var stage in stages)
                    {
                        this.Add(
                            new Timeline5Item(
                                stage,
                                [.. builds.Where(b => b.ProjectBuildStage_Name == stage.ProjectBuildStage_Name)]
                            )
                        );
                    }
                }

            }
        }
    }
}
