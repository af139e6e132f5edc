/*
 * Renders the deployment projects dashboard: one table per feed, listing each project with a tile
 * for each relevant environment showing the release deployed there. An introduction panel is added
 * when there are no projects. CreateChildControls runs two stored-procedure calls and joins their
 * results in memory. Two nested Div controls draw the intro and the tiles. The intro carries a
 * link that turns the deploy features off in configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    [CanonicalUrl("/projects")]
    [PageTitle("Deployment Projects")]
    internal sealed class ProjectsOverviewPage : ProGetPageBase
    {
        public static string BuildUrl()
        {
            return BuildBaseUrl<ProjectsOverviewPage>();
        }

        public ProjectsOverviewPage()
        {
            // The stylesheet is registered in PreInit, before any child controls are built.
            this.PreInit += (s, e) => this.IncludeClientResourceInPage(
                new Web.ClientResources.StylesheetResource { ResourcePath = "~/Resources/Styles/ProjectsOverview.css", CompatibleVersions = { Web.ClientResources.PrivobexLibCR.Versions.jq171 } }
            );
        }

        protected override void CreateChildControls()
        {
            var dashboard = StoredProcs.Projects_GetProjectsDashboard().Execute();
            var environments = StoredProcs.Environments_GetEnvironments().Execute().Environments;

            // Groups projects by feed name, sorted by name. For each project, every environment is
            // group-joined with all deployments to it (dd) and kept only if the project is linked
            // to it in ProjectEnvironments_Extended or has a deployment there. Deployment is the
            // first of those for this project, or null. Example: with environments Dev, Test and
            // Prod, a project linked to Dev and deployed to Prod shows Dev and Prod tiles, Dev
            // empty, and no Test tile. The query is deferred, so Any() and AddRange each rerun it
            // over the already fetched results.
            var projects = from g in dashboard.Projects_Extended.GroupBy(p => p.Feed_Name)
                           orderby g.Key
                           select new { FeedName = g.Key, Projects = from p in g select new { p.Project_Id, p.Project_Name, Environments = from pe in environments join d in dashboard.Deployments_Extended on pe.Environment_Id equals d.Environment_Id into dd where dashboard.ProjectEnvironments_Extended.Any(ped => (ped.Environment_Id == pe.Environment_Id && ped.Project_Id == p.Project_Id)) || dd.FirstOrDefault(_d => _d.Project_Id == p.Project_Id) != null select new { pe.Environment_Id, pe.Environment_Name, Deployment = dd.Where(_d => _d.Project_Id == p.Project_Id).FirstOrDefault() } } };

            this.MainContent.Add(
                new OpenModalButtonLink { InnerText = "Create New Project", Class = "add-project", Href = CreateOrUpdateProjectPage.BuildUrl() },
                new PageHeading { Title = this.Title, Description = "" }
            );

            // No feed groups means the dashboard returned no projects at all.
            if (!projects.Any())
                this.MainContent.Add(new ProGetDeployIntro());

            // Each feed becomes its own table: a header row spanning both columns links to the
            // feed, and each project row links to the package details page with no version and
            // holds the environment tiles in its second cell.
            this.MainContent.AddRange(
                from feed in projects
                select new StyledTable(
                    new System.Web.UI.WebControls.TableRow[] { new StyledTableHeaderRow(new StyledTableHeaderCell(new A(feed.FeedName) { Href = NuGet.Feeds.BrowseFeedPage.BuildUrl(feed.FeedName) }) { ColumnSpan = 2 }) }.Concat(
                    from p in feed.Projects
                    select new StyledTableRow(
                        new StyledTableCell(new A(p.Project_Name) { Href = NuGet.Packages.Details.DetailsPageBase.BuildUrl(feed.FeedName, p.Project_Name, null) }),
                        new StyledTableCell(
                            from de in p.Environments
                            select new DeployEnvironment(de.Environment_Name, de.Deployment)
                        )
                    ))
                )
            );

            // Base is called last, after all content is added to MainContent.
            base.CreateChildControls();
        }
        /// <summary>
        /// Static introduction panel shown on an empty dashboard.
        /// </summary>
        private sealed class ProGetDeployIntro : Div
        {
            public ProGetDeployIntro()
            {
                this.Class = "white-box padded-box";
            }

            protected override void CreateChildControls()
            {
                // The last paragraph, with the link that hides deploy features, is visible only
                // while ShowDeployFeatures is on and no feed has the deploy feed type. Checking
                // that costs a Feeds_GetFeeds call each time the panel is built. The link URL is
                // produced by the dynamic handler for HideDeployFeatures.
                this.Controls.Add(
                    new H2("Welcome to ProGet Deploy"),
                    new P("ProGet Deploy is a ", new A("Chocolatey") {Href = "http://chocolatey.org/"}, "-based solution for letting you deploy NuGet packages to servers using a library of reusable PowerShell scripts."),
                    new P("ProGet can be used to embed custom deployment scripts into the deployment packages, then run them remotely using PowerShell's remoting features. You could also install packages manually in the same manner as you would with Chocolatey using the cinst commmand."),
                    new P(
                        "To use the deployment features of ProGet, you can start by ",
                        new ModalHyperLink { Text = "creating a new project", NavigateUrl = CreateOrUpdateProjectPage.BuildUrl() },
                        ". To learn more, visit the ",
                        new A("ProGet Deploy Getting Started") { Target = "_blank", Href = "http://vendor.example/support/tutorials/a-gentle-introduction-to-proget-deploy" },
                        " tutorial."
                    ),
                    new P(
                            "If you are not interested in these features, you can ",
                            new A("hide them") { Href = Web.Handlers.DynamicHttpHandling.GetProcessRequestDelegateUrl(HideDeployFeatures) },
                            " if you'd like."
                        ) { Visible = WebAppConfig.ShowDeployFeatures && !StoredProcs.Feeds_GetFeeds("N").Execute().Any(f => f.FeedType_Code == FeedTypes.ProGetDeploy) }
                    );
            }
            /// <summary>
            /// Marked as needing Admin_ConfigureProGet; turns the feature flag off, then redirects
            /// to the root page and completes the request.
            /// </summary>
            [SecuredTaskRequired(SecuredTask.Admin_ConfigureProGet)]
            private static void HideDeployFeatures(System.Web.HttpContext context)
            {
                WebAppConfig.ShowDeployFeatures = false;
                context.Response.RedirectAndCompleteRequest(RootPage.BuildUrl());
            }
        }
        /// <summary>
        /// One environment tile: the release number and the environment name, styled by the
        /// deployment's status.
        /// </summary>
        private sealed class DeployEnvironment : Div
        {
            private Data.Tables.Deployments_Extended deployment;
            private string environmentName;

            public DeployEnvironment(string environmentName, Data.Tables.Deployments_Extended deployment)
            {
                this.deployment = deployment;
                this.environmentName = environmentName;
                this.Class = "deploy-environment";
                // The status name becomes an extra CSS class with spaces turned to hyphens and
                // lowercased, so a status named "In Progress" gives "deploy-environment
                // in-progress". A tile without a deployment keeps only the base class.
                if (deployment != null)
                    this.Class += ' ' + DataDomain<DeploymentStatus>.GetName(deployment.DeploymentStatus_Code).Replace(" ", "-").ToLower();
            }

            protected override void CreateChildControls()
            {
                // Without a deployment the version shows "-" with no link. Otherwise it shows the
                // release number, linked to that package version's details.
                if (this.deployment == null)
                    this.Controls.Add(new A("-") { Class = "version" });
                else
                    this.Controls.Add(new A(this.deployment.Release_Number) { Class = "version", Href = NuGet.Packages.Details.DetailsPageBase.BuildUrl(this.deployment.Feed_Name, this.deployment.Project_Name, this.deployment.Release_Number) });

                this.Controls.Add(new Div(this.environmentName) { Class = "environment-name" });
            }
        }
    }

}
