/*
 * Shows a modal form that creates a ProGet Deploy project, or edits the project named by
 * ProjectId. The project is fetched lazily once, and that one result feeds the page's feed scope,
 * its title and the default field values. Creating a project needs at least one Deploy feed;
 * without one, only an error box is shown. Saving writes the project with the chosen environment
 * ids, adds an initial release for a new project, and then either opens the project details page
 * or simply closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    [SecuredTaskRequired(SecuredTask.Projects_EditProject)]
    [ModalPage(Width = 650, Height = 450)]
    [PageTitle("Create Project")]
    [CanonicalUrl("/projects/edit")]
    [SecuredTaskRequired(SecuredTask.Projects_CreateProject)]
    internal sealed class CreateOrUpdateProjectPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Loads the project, its extended rows and its environments on first use. It holds null
        /// when no ProjectId was given, so callers check ProjectId or the value before reading any
        /// rows.
        /// </summary>
        private Lazy<Projects_GetProject.Projects_GetProject_Output> projectEx;

        public CreateOrUpdateProjectPage()
        {
            this.projectEx = new Lazy<Projects_GetProject.Projects_GetProject_Output>(
                () => this.ProjectId != null ? StoredProcs.Projects_GetProject(projectId: this.ProjectId).Execute() : null
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ProjectId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        /// <summary>
        /// Reports the feed that scopes this page. An existing project's own feed wins over the
        /// FeedId query argument, so that argument only matters when creating.
        /// </summary>
        int? IScopedByFeed.FeedId
        {
            get
            {
                if (this.projectEx.Value != null)
                    return this.projectEx.Value.Projects_Extended.First().Feed_Id;
                else
                    return this.FeedId;
            }
        }

        public static string BuildUrl()
        {
            return BuildBaseUrl<CreateOrUpdateProjectPage>();
        }
        /// <summary>
        /// Needs at least one of the two ids. A project id opens the page for editing, while a feed
        /// id alone opens it for creating in that feed.
        /// </summary>
        public static string BuildUrl(int? projectId = null, int? feedId = null)
        {
            if (projectId == null && feedId == null) throw new ArgumentException("projectId or feedId must be specified.");

            return BuildBaseUrl<CreateOrUpdateProjectPage>(Arg("ProjectId", projectId), Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            var envs = StoredProcs.Environments_GetEnvironments().Execute().Environments;

            Projects_Extended project = null;
            // When editing, the first extended row supplies the field defaults and replaces the
            // fixed Create Project title with the project's name.
            if (this.ProjectId != null)
            {
                project = this.projectEx.Value.Projects_Extended.First();
                this.Title = "Edit " + project.Project_Name;
            }

            // Only non-suppressed feeds of the Deploy type are offered to hold the project.
            var deployFeeds = StoredProcs.Feeds_GetFeeds(showSuppressed: "N").Execute()
                .Where(f => f.FeedType_Code == FeedTypes.ProGetDeploy)
                .ToList();
            // With no Deploy feed the form is never built. The hint about the create feed page is
            // shown only to users allowed to manage feeds.
            if (!deployFeeds.Any())
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Error,
                        new P("There are no ProGet Deploy feeds configured in the system. A ProGet Deploy feed must be created before a project can be created. "),
                        new Div("Visit the create feed page to add one.")
                        {
                            Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds)
                        },
                        new ActionButtonContainer(
                            new CloseModalButtonLink { InnerText = "Close" }
                        )
                    )
                );
                return;
            }

            var ddlFeed = new DropDownList();
            ddlFeed.Items.AddRange(
                deployFeeds.Select(f => new ListItem(f.Feed_Name, f.Feed_Id.ToString()))
            );

            var txtName = new ValidatingTextBox
            {
                Required = true,
                MaxLength = 255,
                Text = project?.Project_Name
            };
            var txtDescription = new ValidatingTextBox
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 5,
                Text = project?.Project_Description,
                Required = true
            };
            var txtEnvironments = new TagTextBox
            {
                AllowTagCreation = false,
                Tags = envs.Select(e => e.Environment_Name),
            };
            // Preselects the project's current environments when editing, or every environment
            // when creating.
            txtEnvironments.SelectedTags.AddRange(project != null ? this.projectEx.Value.Environments.Select(e => e.Environment_Name) : envs.Select(e => e.Environment_Name));

            var txtVersion = new ValidatingTextBox { DefaultText = "1.0.0", ValidatorText = "Invalid Format" };
            // A version is valid when SemanticVersion.TryParse returns a non-null value, so
            // "1.0.0" passes and "abc" fails.
            txtVersion.ServerValidate += (s, e) => e.IsValid = Privobex.NuGet.SemanticVersion.TryParse(e.Value) != null;

            var btn = new PostBackButtonLink { InnerText = "Save" };
            btn.Click += (s, e) =>
            {
                if (!this.IsValid)
                    return;

                // The feed comes from the FeedId argument first, then from the dropdown, then from
                // the first Deploy feed. Environment ids are comma-joined from the environments
                // whose names match a selected tag: with A=1, B=2, C=3 and tags A and C selected,
                // the argument is "1,3".
                int? projectId = StoredProcs.Projects_CreateOrUpdateProject(
                    projectId: ProjectId,
                    feedId: this.FeedId ?? PrivobexLib.Util.Int.ParseN(ddlFeed.SelectedValue) ?? deployFeeds.Select(f => (int?)f.Feed_Id).FirstOrDefault(),
                    projectName: txtName.Text,
                    projectDescription: txtDescription.Text,
                    environmentIds: string.Join(",", envs.Where(env => txtEnvironments.SelectedTags.Contains(env.Environment_Name)).Select(env => env.Environment_Id))
                ).Execute();
                WebAppConfig.ShowDeployFeatures = true;
                // Only a new project gets an initial release, named from the version box with its
                // default text passed as the fallback.
                if (this.ProjectId == null)
                    StoredProcs.Releases_CreateOrUpdateRelease(
                        projectId: projectId,
                        releaseName: txtVersion.Text.CoalesceStr(txtVersion.DefaultText),
                        releaseNotes: null
                    ).Execute();

                // A new or renamed project reopens on the details page, using the id the procedure
                // returned. Because of short-circuiting, the name comparison runs only when
                // editing, and project is non-null whenever ProjectId is set.
                if (this.ProjectId == null || txtName.Text != project.Project_Name)
                    CloseModalWindow(ProjectTemplateDetailsPage.BuildUrl(projectId.Value));
                else
                    CloseModalWindow(false);
            };

            // The feed picker shows only when creating with no FeedId given and more than one
            // Deploy feed to choose from; otherwise the save chooses the feed without it.
            this.MainContent.Add(
                new SlimFormField("Feed:", ddlFeed)
                {
                    Visible = FeedId == null && ProjectId == null && deployFeeds.Count > 1
                },
                new SlimFormField("Name:", txtName)
                {
                    HelpText = "The name uniquely identifies a project in a feed, and also acts as the project's Chocolatey package name."
                },
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Initial version:", txtVersion)
                {
                    HelpText = "Specify the first version of the project to be created; this must be a valid semantic version number."
                },
                new SlimFormField("Environments:", txtEnvironments)
                {
                    HelpText = "The environments that project packages will be deployed to. These will appear as deployment targets, and can be changed later."
                },
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }
    }
}
