/*
 * Lists all build stages in a table, sorted by display sequence and then by name. Each name opens
 * the edit modal, and the heading has a link that opens the same modal in create mode. The
 * promotion column shows the configuration's own description, and the analysis column shows
 * whether issues are created. When there are no stages, a single placeholder row is shown.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects;

[PageTitle("Manage Build Stages")]
[CanonicalUrl("/administration/projects/build-stages")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
internal sealed class ListBuildStagesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListBuildStagesPage>();

    protected override void CreateChildControls()
    {
        var buildStages = DB.Projects_GetBuildStages();

        var list = new AhTable(
            new AhTableHeaderRow("Seq", "Stage", "Promotion actions", "Analysis actions"),
            from s in buildStages.OrderBy(s => s.Configuration.DisplaySequence).ThenBy(s => s.ProjectBuildStage_Name)
            select new AhTableRow(
                s.Configuration.DisplaySequence,
                new A(CreateOrEditBuildStagePage.BuildUrl(s.ProjectBuildStage_Id), s.ProjectBuildStage_Name).ToModalLink(),
                s.Configuration.GetDescription(),
                s.Configuration.CreateIssues ? "Create issues for noncompliant packages" : "-"
             )
         );

        // The placeholder row is added after the table is built, so it appears only when the query
        // returned zero stages.
        if (buildStages.Count == 0)
            list.AddRow(new AhTableRow(new AhTableCell("No stages to display.") { ColumnSpan = 2 }));

        this.MainContent.Add(
            new ProGetBanner(this.Title)
            {
                { "Projects", ListProjectsPage.BuildUrl() }
            },
            new ContentContainer(
                new TitledContainer(
                    new TitledContainerHeading("Build Stages", new A(CreateOrEditBuildStagePage.BuildUrl(), "create stage").ToModalLink()),
                    list
                )
            )
        );
    }
}
