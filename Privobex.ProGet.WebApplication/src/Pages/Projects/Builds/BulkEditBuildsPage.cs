/*
 * Modal that changes the project, stage and status of the builds selected in the parent page's
 * 'builds' table. Each dropdown starts on an empty 'unchanged' value. On postback each selected
 * build is reloaded and written back with the chosen values, with every other field copied from
 * the stored build. Choosing a stage also reveals a read-only description of that stage's
 * behavior.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[CanonicalUrl("/projects/builds/bulk-edit")]
[ModalPage]
[PageTitle("Bulk Edit Builds")]
[SecuredTaskRequired(ProGetSecuredTask.EditProjectBuilds)]
internal sealed class BulkEditBuildsPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectId { get; set; }

    public static string BuildUrl(int projectId)
    {
        return HttpArgumentProvider.BuildUrl<BulkEditBuildsPage>(Arg(nameof(ProjectId), projectId));
    }

    protected override void CreateChildControls()
    {
        // Stages are read once and used both for the stage dropdown and for the per-stage
        // description panels below.
        var stages = DB.Projects_GetBuildStages();

        var hdnProjectIds = new AhHiddenInput { ID = "ids" };
        this.HeadContent.Add(
            new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('builds');if (ids.length) {$('#message').html('Bulk editing ' + ids.length + ' builds.');$('#ids').val(ids);}});")
        );

        // The leading option has an empty value, so leaving it selected makes the update fall back
        // to the page's ProjectId.
        var ddProjectFilter = new Select2(
            new List<Option> { new Option("unchanged", "") }
            .Concat(from p in DB.Projects_GetProjects()
                    select new Option(p.Project_Name, p.Project_Id.ToString()))
        );

        // Option values are stage names, matching ProjectBuildStage_Name, which the Hideable
        // panels compare against.
        var ddlStages = new Select(
            new Option("do not change", ""),
            from s in stages
            orderby s.Configuration.DisplaySequence
            select new Option(s.ProjectBuildStage_Name, s.ProjectBuildStage_Name)
        );
        // Status codes sent on update are A for active and U for archived. The empty value is
        // passed with the build's stored BuildStatus_Code as the fallback.
        var ddlStatus = new Select(
            new Option("do not change", ""),
            new Option("Set Active", "A"),
            new Option("Set Archived", "U")
        );
        PostBackButtonLink updateLink = new(
            "Update Builds [coming soon]",
            async () =>
            {
                // One context is shared by all the reads and writes in the loop and is disposed
                // when the handler ends.
                using var db = new DB.Context();
                foreach (var seqStr in hdnProjectIds.Value.Split(','))
                {
                    if (int.TryParse(seqStr, out var seq))
                    {
                        var build = await db.Projects_GetBuildAsync(seq);
                        // Ids whose build no longer exists are skipped without any message.
                        if (build != null)
                        {
                            // ProjectBuild_Id, the release and build numbers, the configuration
                            // and the analysis fields are passed from the stored row, so only the
                            // project, stage and status can change.
                            await db.Projects_CreateOrUpdateBuildAsync(
                                AH.ParseInt(ddProjectFilter.SelectedValue) ?? this.ProjectId,
                                build.Release_Number,
                                build.Build_Number,
                                AH.CoalesceString(AH.NullIf(ddlStages.SelectedValue, ""), build.ProjectBuildStage_Name),
                                AH.CoalesceString(AH.NullIf(ddlStatus.SelectedValue, ""), build.BuildStatus_Code),
                                build.ProjectBuild_Configuration,
                                build.LastAnalyzed_Date,
                                build.LastAnalyzed_Result_Code,
                                build.Vulnerability_Count,
                                build.ProjectBuild_Id
                            );
                        }
                    }
                }
                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            hdnProjectIds,
            InfoBox.Warning(
                new H2("No builds were selected.") { ID = "message" }
            ),
            new SlimFormField("Project:", ddProjectFilter),
            new SlimFormField("Target stage:", ddlStages),
            from s in stages
            select new Hideable(
                new SlimFormField("Stage behavior:", s.Configuration.GetDescription())
            )
            {
                // Each description panel shows only while the stage dropdown is set to that
                // stage's name.
                Hideable.ShowIf(ddlStages, s.ProjectBuildStage_Name)
            },
            new SlimFormField("Status:", ddlStatus)
            {
                HelpText = "Indicates that this release that is not actively in development anymore or is no longer deployed anywhere.",
            },
            new ActionButtonContainer(
                updateLink,
                new CloseModalButtonLink()
            )
        );
    }
}
