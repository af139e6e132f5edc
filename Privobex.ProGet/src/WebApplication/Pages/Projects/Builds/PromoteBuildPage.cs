/*
 * Modal page that moves a build to another stage chosen from a dropdown, showing a stage's
 * behavior description only while that stage is selected. A postback resolves the selected id back
 * to a stage from the same list, passes it with the build to BuildMan.PromoteBuildAsync, and
 * closes the modal after that call completes.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("Promote Build")]
[CanonicalUrl("/projects2/builds/promote")]
[SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
internal sealed class PromoteBuildPage : ProjectBuildPageBase
{
    public static string BuildUrl(int projectBuildId) => HttpArgumentProvider.BuildUrl<PromoteBuildPage>(Arg(nameof(ProjectBuildId), projectBuildId));

    protected override void CreateChildControls()
    {
        // This is the first read of Build.Value, so it triggers the lookup; an id matching no
        // build gives a 404.
        if (this.Build.Value is null)
            throw new HttpException(404, $"Build (id={this.ProjectBuildId}) not found.");

        var stages = DB.Projects_GetBuildStages();

        // Starts with a blank option, then lists every stage except the current one by a
        // case-insensitive name match, ordered by DisplaySequence. Option values are stage ids as
        // strings.
        var ddlStages = new Select(new Option(), stages.Where(s => !string.Equals(s.ProjectBuildStage_Name, this.Build.Value.ProjectBuildStage_Name, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.Configuration.DisplaySequence).Select(s => new Option(s.ProjectBuildStage_Name, s.ProjectBuildStage_Id.ToString()))) { Required = true };

        this.MainContent.AhAdd(
            InfoBox.Info("A build's stage shows how far along it is in the release pipeline. When a build is \"promoted\" to new stage, not only will it \"advance\" in the UI, but certain actions may occur: package analysis, changing status,and archiving other builds in that stage."),
            new SlimFormField("Build number:", this.Build.Value.Build_Number),
            new SlimFormField("Current stage:", this.Build.Value.ProjectBuildStage_Name),
            new SlimFormField("Target stage:", ddlStages),
            stages.Select(s =>
            {
                // A panel is made for every stage, including the current one. That stage's panel
                // can never show, because the dropdown leaves that stage out.
                var sh = new Hideable(new SlimFormField("Stage behavior:", s.Configuration.GetDescription()));
                // Shown only when the dropdown value equals this stage id, formatted the same way
                // as the option values.
                sh.Add(Hideable.ShowIf(ddlStages, s.ProjectBuildStage_Id.ToString()));
                return sh;
            }),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Promote Build",
                    async () =>
                    {
                        // Parses the selected id back to an int and matches it in the stages list.
                        // An empty or non-numeric value makes int.Parse throw, and an id not in
                        // the list makes First throw.
                        var targetStage = stages.First(s => s.ProjectBuildStage_Id == int.Parse(ddlStages.SelectedValue));
                        await BuildMan.PromoteBuildAsync(this.Build.Value, targetStage);

                        // Runs only after the awaited promotion has completed.
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
