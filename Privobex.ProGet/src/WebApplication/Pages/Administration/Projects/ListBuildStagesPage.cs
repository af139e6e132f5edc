/*
 * Lists every build stage in a table, sorted by display sequence and then by name. Each stage name
 * is a modal link to the create/edit page, and the heading carries a link that opens the same page
 * in create mode. Each row shows the stage's configuration description and whether it creates
 * issues.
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects
{
    [PageTitle("Manage Build Stages")]
    [CanonicalUrl("/administration/projects/build-stages")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    internal sealed class ListBuildStagesPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListBuildStagesPage>();

        protected override void CreateChildControls()
        {
            var stages = DB.Projects_GetBuildStages();

            var table = new AhTable(
                new AhTableHeaderRow("Seq", "Stage", "Promotion actions", "Analysis actions"),
                stages.OrderBy(s => s.Configuration.DisplaySequence).ThenBy(s => s.ProjectBuildStage_Name).Select(s =>
                    new AhTableRow(
                        s.Configuration.DisplaySequence,
                        new A(CreateOrEditBuildStagePage.BuildUrl(s.ProjectBuildStage_Id), s.ProjectBuildStage_Name).ToModalLink(),
                        s.Configuration.GetDescription(),
                        s.Configuration.CreateIssues ? "Create issues for noncompliant packages" : "-"
                    ))
            );

            if (stages.Count == 0)
            {
                // With no stages, a single placeholder row is added after the header so the table
                // does not render empty.
                table.AddRow(new AhTableRow(new AhTableCell("No stages to display.") { ColumnSpan = 2 }));
            }

            this.MainContent.Add(
                new ProGetBanner(this.Title)
                {
                    { "Projects", ListProjectsPage.BuildUrl() }
                },
                new ContentContainer(
                    new TitledContainer(
                        new TitledContainerHeading("Build Stages", new A(CreateOrEditBuildStagePage.BuildUrl(), "create stage").ToModalLink()),
                        table
                    )
                )
            );
        }
    }
}
