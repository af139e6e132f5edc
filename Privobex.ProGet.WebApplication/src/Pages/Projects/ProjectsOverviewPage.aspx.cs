/*
 * Renders a dashboard that groups deployment projects by feed, showing each project's deployment
 * state per environment. CreateChildControls fetches the dashboard data and the environment list.
 * It shapes them into a deferred query (feed → projects → environments), then adds a create
 * button, a heading, an intro panel when there are no projects, and one table per feed.
 * DeployEnvironment renders each environment cell, and ProGetDeployIntro renders the empty-state
 * panel. The constructor registers the page stylesheet during PreInit, before any controls are
 * built.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Details;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects")]
    [PageTitle("Deployment Projects")]
    internal sealed class ProjectsOverviewPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }

        public static string BuildUrl()
        {
            return PageBase.BuildBaseUrl<ProjectsOverviewPage>();
        }

        /// <summary>
        /// The stylesheet is marked compatible with the same client resource version that
        /// TargetClientResourceVersion returns.
        /// </summary>
        public ProjectsOverviewPage()
        {
            this.PreInit += (s, e) =>
            {
                this.IncludeClientResourceInPage(
                    new StylesheetResource
                    {
                        ResourcePath = "~/Resources/Styles/ProjectsOverview.css",
                        CompatibleVersions = { PrivobexLibCR.Versions.jq171 }
                    }
                );
            };
        }

        protected override void CreateChildControls()
        {
            var dashboard = StoredProcs.Projects_GetProjectsDashboard().Execute();
            var environments = StoredProcs.Environments_GetEnvironments().Execute().Environments;

            // Projects are grouped by feed name, and feeds and projects are each sorted by name.
            // For example, A in feed F2, and B and C in F1, give F1 [B, C] followed by F2 [A].
            // Environments keep the order returned by the environments procedure. An environment
            // appears for a project if the project is linked to it, or if the project has a
            // deployment there. For example, a project linked only to Dev but deployed to Prod
            // shows both, and Dev shows "-" if it has no deployment.
            var feeds = from p in dashboard.Projects_Extended
                        group p by p.Feed_Name into g
                        orderby g.Key
                        select new
                        {
                            FeedName = g.Key,
                            Projects = from p in g
                                       orderby p.Project_Name
                                       select new
                                       {
                                           p.Project_Id,
                                           p.Project_Name,
                                           Environments = from e in environments
                                                          join d in dashboard.Deployments_Extended on e.Environment_Id equals d.Environment_Id into deployments
                                                          select new
                                                          {
                                                              e.Environment_Id,
                                                              e.Environment_Name,
                                                              Deployment = deployments.Where(_d => _d.Project_Id == p.Project_Id).FirstOrDefault()
                                                          } into ed
                                                          where dashboard.ProjectEnvironments_Extended.Any(pe => pe.Environment_Id == ed.Environment_Id && pe.Project_Id == p.Project_Id) || ed.Deployment != null
                                                          select ed
                                       }
                        };

            this.MainContent.Add(
                new OpenModalButtonLink
                {
                    InnerText = "Create New Project",
                    Class = "add-project",
                    Href = CreateOrUpdateProjectPage.BuildUrl()
                },

                new PageHeading
                {
                    Title = this.Title,
                    Description = ""
                }
            );

            // feeds is a deferred query, so this Any and the AddRange below each enumerate it. The
            // intro appears only when the dashboard has no projects.
            if (!feeds.Any())
                this.MainContent.Add(new ProGetDeployIntro());

            // Each table has a header row that spans both columns and links to the feed's browse
            // page. It is followed by one row per project: the project name links to its details
            // page (with a null release), and the second cell holds that project's environment
            // boxes.
            this.MainContent.AddRange(
                from feed in feeds
                select new StyledTable(
                    new System.Web.UI.WebControls.TableRow[]
                    {
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell(new A(feed.FeedName) { Href = BrowseFeedPage.BuildUrl(feed.FeedName) }) { ColumnSpan = 2 }
                        )
                    }.Concat<System.Web.UI.WebControls.TableRow>(
                        from p in feed.Projects
                        select new StyledTableRow(
                            new StyledTableCell(new A(p.Project_Name) { Href = DetailsPageBase.BuildUrl(feed.FeedName, p.Project_Name, null) }),
                            new StyledTableCell(from de in p.Environments select new DeployEnvironment(de.Environment_Name, de.Deployment))
                        )
                    )
                )
            );

            base.CreateChildControls();
        }

        /// <summary>
        /// This is the empty-state panel. Its last paragraph, which offers to hide deploy features,
        /// shows only when the config flag is on and no feed has the deploy feed type.
        /// </summary>
        private sealed class ProGetDeployIntro : Div
        {
            public ProGetDeployIntro()
            {
                this.Class = "white-box padded-box";
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new H2("Welcome to ProGet Deploy"),
                    new P("ProGet Deploy is a ", new A("Chocolatey") { Href = "http://chocolatey.org/" }, "-based solution for letting you deploy NuGet packages to servers using a library of reusable PowerShell scripts."),
                    new P("ProGet can be used to embed custom deployment scripts into the deployment packages, then run them remotely using PowerShell's remoting features. You could also install packages manually in the same manner as you would with Chocolatey using the cinst commmand."),
                    new Div(new Img { Src = "/resources/images/dashboard/pgdeploy-overview.png" }) { Style = "text-align: center;" },
                    new P("To use the deployment features of ProGet, you can start by ", new ModalHyperLink { Text = "creating a new project", NavigateUrl = CreateOrUpdateProjectPage.BuildUrl() }, ". To learn more, visit the ", new A("ProGet Deploy Getting Started") { Target = "_blank", Href = "http://vendor.example/support/tutorials/a-gentle-introduction-to-proget-deploy" }, " tutorial."),
                    new P("If you are not interested in these features, you can ", new A("hide them") { Href = DynamicHttpHandling.GetProcessRequestDelegateUrl(HideDeployFeatures) }, " if you'd like.") { Visible = WebAppConfig.ShowDeployFeatures && !StoredProcs.Feeds_GetFeeds("N").Execute().Any(f => f.FeedType_Code == FeedTypes.ProGetDeploy) }
                );
            }

            /// <summary>
            /// This runs through a dynamic handler URL, requires the configure task, and turns the
            /// flag off before redirecting to the root page.
            /// </summary>
            [SecuredTaskRequired(SecuredTask.Admin_ConfigureProGet)]
            private static void HideDeployFeatures(System.Web.HttpContext context)
            {
                WebAppConfig.ShowDeployFeatures = false;
                context.Response.Redirect(RootPage.BuildUrl());
            }
        }

        /// <summary>
        /// DeployEnvironment is one environment box. A deployment adds a CSS class made from its
        /// status name, with spaces turned into hyphens and the text lowercased, so a name like "Ab
        /// Cd" becomes "ab-cd".
        /// </summary>
        private class DeployEnvironment : Div
        {
            private Deployments_Extended deployment;
            private string environmentName;

            public DeployEnvironment(string environmentName, Deployments_Extended deployment)
            {
                this.deployment = deployment;
                this.environmentName = environmentName;

                this.Class = "deploy-environment";

                if (deployment != null)
                    this.Class += " " + DataDomain<DeploymentStatus>.GetName(deployment.DeploymentStatus_Code).Replace(" ", "-").ToLower();
            }

            protected override void CreateChildControls()
            {
                // With no deployment, a "-" anchor without an Href still carries the version
                // class, so the box keeps the same layout.
                if (deployment == null)
                {
                    this.Controls.Add(new A("-") { Class = "version" });
                }
                else
                {
                    // The release number links to the details page for that feed, project and
                    // release.
                    this.Controls.Add(
                        new A(deployment.Release_Number)
                        {
                            Class = "version",
                            Href = DetailsPageBase.BuildUrl(deployment.Feed_Name, deployment.Project_Name, deployment.Release_Number)
                        }
                    );
                }

                // The environment name is added after the version, so it renders below it.
                this.Controls.Add(new Div(environmentName) { Class = "environment-name" });
            }
        }
    }
}
