/*
 * Serves one modal for both creating and editing a release. When ProjectReleaseId is present, the
 * page loads the release and its stored configuration to prefill the form. Otherwise the fields
 * start empty, and the project can be preselected through the ProjectId argument. Save writes the
 * project, version number, serialized configuration and inactive flag through one create-or-update
 * call, passing ProjectReleaseId, which is null when creating.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [ModalPage]
    [PageTitle("Create Release")]
    [CanonicalUrl("/projects/releases/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class CreateOrEditReleasePage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ProjectReleaseId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? ProjectId { get; set; }

        public static string BuildUrl(int? projectReleaseId = null, int? projectId = null) 
            => HttpArgumentProvider.BuildUrl<CreateOrEditReleasePage>(Arg(nameof(ProjectReleaseId), projectReleaseId), Arg(nameof(ProjectId), projectId));

        protected override void CreateChildControls()
        {
            var release = ProjectReleaseId.HasValue ? DB.Projects_GetRelease(ProjectReleaseId) : null;
            // A new release starts from a fresh configuration. For an existing one, Save changes
            // only Url on the loaded object, so any other values it holds are written back as
            // loaded.
            var config = release?.GetConfiguration() ?? new ProjectReleaseConfiguration();

            if (release != null)
                this.Title = "Edit Release " + release.Version_Number;

            // An existing release's own project wins over the ProjectId argument, which applies
            // only when creating.
            int? selectedProjectId = release != null ? release.Project_Id : ProjectId;

            var projects = DB.Projects_GetProjects();
            var ddProjectFilter = new Select2(projects.Select(p => new Option(p.Project_Name, p.Project_Id.ToString(), p.Project_Id == selectedProjectId))) 
            { 
                SelectedValue = selectedProjectId?.ToString() 
            };

            var txtVersionNumber = new AhTextInput 
            {
                MaxLength = 200,
                Value = release?.Version_Number,
                Required = true
            };
            var txtReleaseUrl = new AhTextInput
            {
                MaxLength = 200,
                Value = config.Url,
            };
            // New releases default to active. For existing ones the checkbox shows the inverse of
            // the stored inactive flag, and Save inverts it back.
            var chkActive = new AhCheckboxInput 
            { 
                Checked = release != null ? !release.Inactive_Indicator : true 
            };

            AhControls.Add(MainContent,
                new SlimFormField("Project:", ddProjectFilter),
                new SlimFormField("Version number:", txtVersionNumber),
                new SlimFormField("SBOM Release URL:", txtReleaseUrl),
                new SlimFormField("Active:", chkActive)
                {
                    HelpText = "Indicates that this release is actively in development anymore or is deployed somewhere."
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditReleasePackagesPage.BuildUrl(ProjectReleaseId.GetValueOrDefault()), "Edit Packages...")
                        {
                            Color = ButtonColor.Purple
                        }
                    )
                    {
                        // GetValueOrDefault in the button URL yields 0 when creating, but this
                        // setting hides the button in that case, so that URL is never offered.
                        Visible = ProjectReleaseId.HasValue
                    },
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // The URL is trimmed first, so a value made only of spaces becomes an
                            // empty string before the AH.NullIf call.
                            config.Url = AH.NullIf(txtReleaseUrl.Value?.Trim(), string.Empty);
                            // The project id text falls back to "0" when the dropdown has no
                            // selection.
                            DB.Projects_CreateOrUpdateRelease(
                                AH.ParseInt(ddProjectFilter.SelectedValue ?? "0"),
                                txtVersionNumber.Value,
                                config.ToPersistedObjectXml(),
                                !chkActive.Checked,
                                this.ProjectReleaseId
                            );

                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
