/*
 * Shows a modal confirmation for deleting one project and, when confirmed, deletes it and sends
 * the caller back to the project list. The project is identified by the ProjectId query-string
 * argument, and the page requires the project-management task.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [PageTitle("Delete Project")]
    [CanonicalUrl("/projects/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ProjectsManage)]
    internal sealed class DeleteProjectPage : ProjectPageBase
    {
        /// <summary>
        /// The override only adds the QueryStringArgument attribute, so the base class's project id
        /// is read from the URL.
        /// </summary>
        [QueryStringArgument]
        [SuppressMessage("Design", "CA1065:Do not raise exceptions in unexpected locations", Justification = "Overriding to add attributes to base class")]
        public override int? ProjectId { get; set; }

        /// <summary>
        /// Builds this page's URL with projectId carried as the ProjectId argument that the
        /// property above reads.
        /// </summary>
        public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<DeleteProjectPage>(Arg("ProjectId", projectId));

        protected override void CreateChildControls()
        {
            var project = this.Project.Value;
            // If no project was found, the page renders nothing, so no delete button is offered.
            if (project == null)
                return;

            this.Title = "Delete " + project.Project_Name + " Project";

            this.MainContent.Add(
                InfoBox.Warning(new P("Are you sure you want to delete the " + project.Project_Name + " project? All associated builds and SBOMs will also be deleted.")),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Delete Project",
                        onClick: () =>
                        {
                            // Deletion uses ProjectId, the same id that loaded the project shown
                            // in the prompt. After deleting, the modal closes and the list page is
                            // loaded.
                            Data.DB.Projects_DeleteProject(this.ProjectId);
                            this.CloseModalWindow(ListProjectsPage.BuildUrl());
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
