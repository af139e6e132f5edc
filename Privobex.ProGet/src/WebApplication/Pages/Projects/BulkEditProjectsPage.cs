/*
 * Shows a modal that moves the projects selected in the parent page's "projects" table into one
 * project group, or leaves their groups unchanged if the box is left blank. The same kind of load
 * script copies the selected ids into the hidden "ids" input. On Update, the typed name is matched
 * against existing feed groups, ignoring case. If no group matches, a new group is created, but
 * only for a user allowed to manage projects with no group given. Each parsed id is then saved
 * again with its current name, description, owner, configuration, policies and feeds, and only the
 * group can change. A project is saved only if the user can manage projects in both its current
 * group and the target group.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [PageTitle("Bulk Edit Projects")]
    [CanonicalUrl("/projects/bulk-edit")]
    internal sealed class BulkEditProjectsPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkEditProjectsPage>();
        public void ValidatePrivileges() { }

        protected override void CreateChildControls()
        {
            var buildStages = DB.Projects_GetBuildStages();

            var hdnProjectIds = new AhHiddenInput { ID = "ids" };

            this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('projects');if (ids.length) {$('#message').html('Bulk editing ' + ids.length + ' projects.');$('#ids').val(ids);}});"));
            var feedGroups = DB.FeedGroups_GetGroups();

            // The suggestions are the existing group names sorted, and a blank entry means
            // "unchanged".
            var txtFeedGroup = new AhTextInput
            {
                Placeholder = "unchanged",
                AutoCompleteValues = feedGroups.Select(f => f.FeedGroup_Name).Order(),
            };

            var ok = new PostBackButtonLink("Update Projects", onClick: () =>
            {
                int? overrideFeedGroup = null;
                if (!string.IsNullOrEmpty(txtFeedGroup.Value))
                {
                    // For example, typing "web" when a group "Web" exists picks that group's id,
                    // so no group is created.
                    overrideFeedGroup = feedGroups.FirstOrDefault(f => string.Equals(f.FeedGroup_Name, txtFeedGroup.Value, StringComparison.OrdinalIgnoreCase))?.FeedGroup_Id;
                    if (overrideFeedGroup == null)
                    {
                        // Without this right the modal closes at once, and no group is created and
                        // no project is changed.
                        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects))
                        {
                            this.CloseModalWindow(refreshParent: true);
                            return;
                        }

                        // The id it returns becomes the target group for every selected project.
                        overrideFeedGroup = DB.FeedGroups_CreateOrUpdateGroup(txtFeedGroup.Value);
                    }
                }

                foreach (var p1 in hdnProjectIds.Value.Split(','))
                {
                    if (int.TryParse(p1, out var projectId))
                    {
                        // Loads the project row together with its linked feeds and policies, so
                        // they can be written back unchanged.
                        var (project, feeds, policies) = DB.Projects_GetProjectInfo(projectId);
                        // With no override only the current group is checked; with one, both
                        // groups must allow managing projects.
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects, feedGroupId: project.FeedGroup_Id)
                            && (overrideFeedGroup == null || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageProjects, feedGroupId: overrideFeedGroup)))
                        {
                            // Policies and feeds are passed as comma-joined ids, for example
                            // policies 4 and 7 become "4,7". Passing projectId last updates that
                            // project.
                            DB.Projects_CreateOrUpdateProject(
                                project.Project_Name,
                                project.Project_Description,
                                project.Project_Owner,
                                project.Project_Configuration,
                                overrideFeedGroup ?? project.FeedGroup_Id,
                                string.Join(',', policies.Select(p => p.Policy_Id)),
                                string.Join(',', feeds.Select(f => f.Feed_Id)),
                                projectId);
                        }
                    }
                }
                // Closes and refreshes the parent even if no project passed the checks.
                this.CloseModalWindow(refreshParent: true);
            });

            this.MainContent.Add(
                hdnProjectIds,
                InfoBox.Warning(
                    new H2("No projects were selected.") { ID = "message" }
                ),
                new SlimFormField("Project Group:", txtFeedGroup),
                new ActionButtonContainer(
                    ok,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
