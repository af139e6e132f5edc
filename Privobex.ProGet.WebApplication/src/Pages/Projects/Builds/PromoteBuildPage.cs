/*
 * Lets a user move one build to a different stage from a modal form. The build is loaded by its
 * query-string ID, with a 404 if it is absent. The stage list fills a dropdown and a set of
 * per-stage behavior descriptions. The Promote button hands the build and the chosen stage to
 * BuildMan.PromoteBuildAsync and then closes the modal.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Promote Build")]
[CanonicalUrl("/projects2/builds/promote")]
[SecuredTaskRequired(ProGetSecuredTask.ProjectsBuildsWrite)]
internal sealed class PromoteBuildPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectBuildId { get; set; }

    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<PromoteBuildPage>(
        Arg(nameof(ProjectBuildId), projectBuildId)
    );

    protected override void CreateChildControls()
    {
        var build = DB.Projects_GetBuild(this.ProjectBuildId) 
            ?? throw new HttpException(404, $"Build (id={this.ProjectBuildId}) not found.");

        var stages = DB.Projects_GetBuildStages();
        // The blank first option together with Required forces an explicit choice. The current
        // stage is left out by a case-insensitive name match. The remaining stages are ordered by
        // DisplaySequence, with stage IDs as option values.
        var ddlStages = new Select(
            new Option(),
            from s in stages
            where !string.Equals(s.ProjectBuildStage_Name, build.ProjectBuildStage_Name, StringComparison.OrdinalIgnoreCase)
            orderby s.Configuration.DisplaySequence
            select new Option(s.ProjectBuildStage_Name, s.ProjectBuildStage_Id.ToString())
        )
        {
            Required = true
        };

        this.MainContent.AhAdd(
            InfoBox.Info(
                "A build's stage shows how far along it is in the release pipeline. When a build is \"promoted\" to new stage, not only will it \"advance\" in the UI, but certain actions may occur: package analysis, changing status,and archiving other builds in that stage."
            ),
            new SlimFormField("Build number:", build.Build_Number),
            new SlimFormField("Current stage:", build.ProjectBuildStage_Name),
            new SlimFormField("Target stage:", ddlStages),
            from s in stages
            select new Hideable(
                new SlimFormField("Stage behavior:", s.Configuration.GetDescription())
            )
            {
                { 
                    // Each stage's description is tied to the option whose value is that stage's
                    // ID, so only the selected stage's behavior is shown.
                    Hideable.ShowIf(ddlStages, s.ProjectBuildStage_Id.ToString())
                }
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Promote Build", async () => {
                    // The selected value is parsed back to an ID and matched against the same
                    // stages list that built the options.
                    await BuildMan.PromoteBuildAsync(
                        build,
                        stages.First(s => s.ProjectBuildStage_Id == int.Parse(ddlStages.SelectedValue))
                    );
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
