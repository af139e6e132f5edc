/*
 * Modal page for changing the project, stage and active/archived status of the builds checked in
 * the parent window's 'builds' table. Each drop-down starts with an empty-valued option, and
 * leaving that option selected keeps the build's existing value. On postback the target project
 * must exist and the user must hold ManageBuilds in its feed group, or the modal just closes. Each
 * selected build that the user may manage in its own feed group is then saved again with the
 * chosen values, and all its other fields are copied from the stored build.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[PageTitle("Bulk Edit Builds")]
[CanonicalUrl("/projects/builds/bulk-edit")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageBuilds)]
internal sealed class BulkEditBuildsPage : ProjectPageBase
{
    [QueryStringArgument]
    public override int? ProjectId { get; set; }

    public static string BuildUrl(int projectId) => HttpArgumentProvider.BuildUrl<BulkEditBuildsPage>(Arg("ProjectId", projectId));

    protected override void CreateChildControls()
    {
        // Loaded once and used twice: for the stage drop-down and for one hidden stage-behavior
        // description per stage.
        var stages = DB.Projects_GetBuildStages();
        var hdnProjectIds = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('builds');if (ids.length) {$('#message').html('Bulk editing ' + ids.length + ' builds.');$('#ids').val(ids);}});"));

        // The 'unchanged' option has an empty value; the handler falls back to this.ProjectId when
        // parsing the selection yields null.
        var ddProjectFilter = new Select2(
            new List<Option>() { new("unchanged", "") }.Concat(
                from p in DB.Projects_GetProjects()
                select new Option(p.Project_Name, p.Project_Id.ToString())
            )
        );

        var ddlStages = new Select(
            new Option("do not change", ""),
            from s in stages
            orderby s.Configuration.DisplaySequence
            select new Option(s.ProjectBuildStage_Name, s.ProjectBuildStage_Name)
        );

        var ddlStatus = new Select(
            new Option("do not change", ""),
            new Option("Set Active", "A"),
            new Option("Set Archived", "U")
        );

        var updateButton = new PostBackButtonLink("Update Builds", async () =>
        {
            var targetProjectId = AH.ParseInt(ddProjectFilter.SelectedValue) ?? this.ProjectId;
            var targetProject = DB.Projects_GetProject(targetProjectId);
            // Authorization is checked against the target project's feed group before any build is
            // touched, and again per build against each build's own feed group.
            if (targetProject is null || !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageBuilds, targetProject.FeedGroup_Id))
            {
                this.CloseModalWindow(true);
                return;
            }

            // One data context is shared by every lookup and save in the loop and is disposed when
            // the handler ends.
            using var db = new Context();
            foreach (var buildIdStr in hdnProjectIds.Value.Split(','))
            {
                if (!int.TryParse(buildIdStr, out var buildId))
                    continue;

                if (await db.Projects_GetBuildAsync(buildId) is not ProjectBuilds_Extended build)
                    continue;

                if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageBuilds, build.FeedGroup_Id))
                    continue;

                // ProjectBuild_Id refers to the existing build, and release number, build number,
                // configuration and analysis fields are passed from build so they are saved back
                // unchanged.
                await db.Projects_CreateOrUpdateBuildAsync(
                    targetProjectId,
                    build.Release_Number,
                    build.Build_Number,
                    ProjectBuildStage_Name: (!string.IsNullOrEmpty(ddlStages.SelectedValue) ? ddlStages.SelectedValue : null) ?? build.ProjectBuildStage_Name,
                    BuildStatus_Code: (!string.IsNullOrEmpty(ddlStatus.SelectedValue) ? ddlStatus.SelectedValue : null) ?? build.BuildStatus_Code,
                    ProjectBuild_Configuration: build.ProjectBuild_Configuration,
                    LastAnalyzed_Date: build.LastAnalyzed_Date,
                    LastAnalyzed_Result_Code: build.LastAnalyzed_Result_Code,
                    Vulnerability_Count: build.Vulnerability_Count,
                    ProjectBuild_Id: build.ProjectBuild_Id
                );
            }

            this.CloseModalWindow(true);
        });

        this.MainContent.Add(
            hdnProjectIds,
            InfoBox.Warning(new H2("No builds were selected.") { ID = "message" }),

            new SlimFormField("Project:", ddProjectFilter),
            new SlimFormField("Target stage:", ddlStages),
            from s in stages
            select new Hideable(new SlimFormField("Stage behavior:", s.Configuration.GetDescription()))
            {
                // Each stage's behavior description is shown only while that stage is selected in
                // ddlStages.
                Hideable.ShowIf(ddlStages, s.ProjectBuildStage_Name)
            },
            new SlimFormField("Status:", ddlStatus)
            {
                HelpText = "Indicates that this release that is not actively in development anymore or is no longer deployed anywhere."
            },
            new ActionButtonContainer(updateButton, new CloseModalButtonLink())
        );
    }
}
