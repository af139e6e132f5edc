/*
 * Renders a modal form that creates a ProGet Deploy project or edits the one named by the
 * ProjectId query argument. The lazy projectEx loads the stored project at most once and is shared
 * by the feed scope and CreateChildControls. If no ProGet Deploy feed exists, the page shows only
 * a notice and builds no form. On save it writes the project with the ids of the chosen
 * environments and creates an initial release only for a new project. It then closes the modal,
 * either plainly or by sending the parent to the template details page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Diagnostics;
using Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Security.ScopedSecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using IF = Privobex.Web.Controls.SlimFormField;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [SecuredTaskRequired(SecuredTask.Projects_EditProject)]
    [ModalPage(Width = 650, Height = 450)]
    [PageTitle("Create Project")]
    [CanonicalUrl("/projects/edit")]
    [SecuredTaskRequired(SecuredTask.Projects_CreateProject)]
    internal sealed class CreateOrUpdateProjectPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Holds the stored project, or null when ProjectId has no value, so every reader must
        /// check ProjectId or the null result first.
        /// </summary>
        private readonly Lazy<Projects_GetProject.Projects_GetProject_Output> projectEx;

        public CreateOrUpdateProjectPage()
        {
            // The factory reads ProjectId at first use, not here, because the constructor runs
            // before any query-string property is assigned.
            this.projectEx = new Lazy<Projects_GetProject.Projects_GetProject_Output>(() => !this.ProjectId.HasValue ? null : StoredProcs.Projects_GetProject(this.ProjectId, null, null).Execute());
        }

        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [QueryStringArgument(IsOptional = true)]
        public int? ProjectId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        /// <summary>
        /// An existing project is scoped by its stored Feed_Id, and the FeedId argument is ignored;
        /// a new project falls back to the query FeedId. First() throws if the procedure returns no
        /// project row.
        /// </summary>
        int? IScopedByFeed.FeedId => this.projectEx.Value == null ? this.FeedId : this.projectEx.Value.Projects_Extended.First().Feed_Id;

        /// <summary>
        /// A call with no arguments binds to this overload, not to the one below, whose null
        /// defaults would throw.
        /// </summary>
        public static string BuildUrl()
        {
            return PageBase.BuildBaseUrl<CreateOrUpdateProjectPage>();
        }
        public static string BuildUrl(int? projectId = null, int? feedId = null)
        {
            // At least one id is required: BuildUrl(feedId: 3) passes, and BuildUrl() with both
            // values null never reaches this overload.
            if ((!projectId.HasValue) && (!feedId.HasValue))
                throw new ArgumentException("projectId or feedId must be specified.");

            return
                PageBase.BuildBaseUrl<CreateOrUpdateProjectPage>(
                    PageBase.Arg(nameof(ProjectId), projectId),
                    PageBase.Arg(nameof(FeedId), feedId)
                );
        }

        protected override void CreateChildControls()
        {
            // Fetched once and used three times: as the tag choices, as the default selection and,
            // on save, to map the chosen names back to ids.
            var environments = StoredProcs.Environments_GetEnvironments().Execute().Environments;

            Projects_Extended project = null;
            if (this.ProjectId != null)
            {
                project = this.projectEx.Value.Projects_Extended.First();
                this.Title = "Edit " + project.Project_Name;
            }

            // Kept as a list because it feeds the dropdown, the feed field's visibility check and
            // the last fallback when choosing a feed on save.
            var deployFeeds = StoredProcs.Feeds_GetFeeds(YN.No).Execute().Where(f => f.FeedType_Code == FeedTypes.ProGetDeploy).ToList();
            if (!deployFeeds.Any())
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Information,
                        new P("There are no ProGet Deploy feeds configured in the system. A ProGet Deploy feed must be created before a project can be created. "),
                        new Div(
                            "Visit the ",
                            new A("create feed") { Href = CreateOrEditFeedPage.BuildUrl(null, FeedTypes.ProGetDeploy), Target = "_parent" },
                            " page to add one."
                        ) { Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds) },
                        new ActionButtonContainer(new CloseModalButtonLink() { InnerText = "Close" })
                    )
                );

                // Returning here leaves the page without a Save button, so no project can be
                // written until a deploy feed exists.
                return;
            }

            var ddlFeed = new DropDownList();
            ddlFeed.Items.AddRange(deployFeeds.Select(f => new ListItem(f.Feed_Name, f.Feed_Id.ToString())));

            var txtName = new ValidatingTextBox()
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
                Tags = environments.Select(e => e.Environment_Name)
            };

            // A new project starts with every environment selected; an edited project starts with
            // the environments stored for it.
            txtEnvironments.SelectedTags.AddRange(
                project == null
                ? environments.Select(e => e.Environment_Name)
                : this.projectEx.Value.Environments.Select(e => e.Environment_Name)
            );

            var txtVersion = new ValidatingTextBox
            {
                DefaultText = "1.0.0",
                ValidatorText = "Invalid Format",
            };
            // A value is valid only if SemanticVersion.TryParse returns a non-null result.
            txtVersion.ServerValidate += (s, e) => e.IsValid = Privobex.NuGet.SemanticVersion.TryParse(e.Value) != null;

            var save = new PostBackButtonLink()
            {
                InnerText = "Save"
            };
            save.Click += (s, e) =>
            {
                // Stops the save if the required name, the required description or the version
                // check failed.
                if (!this.IsValid)
                    return;

                var projectId = this.ProjectId;
                // The feed is chosen in this order: the existing project's feed, then the FeedId
                // argument, then the parsed dropdown value, then the first deploy feed. For
                // example, a new project opened without FeedId while two deploy feeds exist uses
                // the dropdown selection.
                var feedId = project?.Feed_Id ?? this.FeedId ?? Util.Int.ParseN(ddlFeed.SelectedValue) ?? deployFeeds.Select(f => f.Feed_Id).FirstOrDefault();
                var id = StoredProcs.Projects_CreateOrUpdateProject(
                    projectId,
                    feedId,
                    txtName.Text,
                    txtDescription.Text,
                    string.Join(",", environments.Where(env => txtEnvironments.SelectedTags.Contains(env.Environment_Name)).Select(env => env.Environment_Id.ToString()))
                 ).Execute();

                // Set to true after every save that gets past validation.
                WebAppConfig.ShowDeployFeatures = true;

                // Only a new project gets an initial release. Blank version text falls back to the
                // default "1.0.0", and the version field is ignored when editing.
                if (this.ProjectId == null)
                    StoredProcs.Releases_CreateOrUpdateRelease(id, Util.CoalesceStr(txtVersion.Text, txtVersion.DefaultText), null).Execute();

                // An edit that keeps the same name closes without navigating; a new or renamed
                // project sends the parent to its template details page, using the id returned by
                // the save.
                if (this.ProjectId != null && txtName.Text == project.Project_Name)
                {
                    this.CloseModalWindow(false);
                    return;
                }

                this.CloseModalWindow(ProjectTemplateDetailsPage.BuildUrl(id.Value));
            };

            this.MainContent.Add(
                new IF("Feed:", ddlFeed) { Visible = this.FeedId == null && this.ProjectId == null && deployFeeds.Count > 1 },
                new IF("Name:", txtName) { HelpText = "The name uniquely identifies a project in a feed, and also acts as the project's Chocolatey package name." },
                new IF("Description:", txtDescription),
                new IF("Initial version:", txtVersion) { HelpText = "Specify the first version of the project to be created; this must be a valid semantic version number." },
                new IF("Environments:", txtEnvironments) { HelpText = "The environments that project packages will be deployed to. These will appear as deployment targets, and can be changed later." },
                new ActionButtonContainer(
                    save,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
