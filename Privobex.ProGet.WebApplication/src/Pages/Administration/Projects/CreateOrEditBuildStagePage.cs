/*
 * Builds a modal form that creates a new build stage or edits an existing one. The form is
 * prefilled from the stored stage whose id matches the optional query-string argument. When no
 * stage is found, the text inputs start with no value and the checkboxes start unchecked. On save,
 * the inputs are gathered into a BuildStageConfiguration and serialized to persisted-object XML.
 * That XML goes with the trimmed name and the same id to one create-or-update database call, and
 * then the modal closes.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects;

[ModalPage]
[PageTitle("Create Stage")]
[CanonicalUrl("/administration/projects/build-stages/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureProjects)]
internal sealed class CreateOrEditBuildStagePage : ProGetSimplePage
{
    /// <summary>
    /// Null requests the create form. A value selects the stage to edit and is passed unchanged to
    /// the save call, so one page serves both cases.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? BuildStageId { get; set; }

    /// <summary>
    /// Calling with no argument gives the create link. Passing a stage id gives the edit link,
    /// which is how ListBuildStagesPage uses it.
    /// </summary>
    public static string BuildUrl(int? buildStageId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBuildStagePage>(Arg("BuildStageId", buildStageId));

    protected override void CreateChildControls()
    {
        // Loads every stage and picks the match in memory. When nothing matches, buildStage is
        // null, and each ?. below yields null, so the inputs start with no value.
        var buildStage = DB.Projects_GetBuildStages().FirstOrDefault(s => s.ProjectBuildStage_Id == this.BuildStageId);

        var txtStageName = new AhTextInput { Placeholder = "enter stage name", Value = buildStage?.ProjectBuildStage_Name };
        // This field is filled from the stored DisplaySequence, so saving an existing stage
        // without retyping it keeps the stored value.
        var txtDisplaySequence = new AhTextInput { Placeholder = "(optional) sort order", Value = buildStage?.Configuration.DisplaySequence?.ToString() };

        // The == true comparison turns a missing stage (null) into unchecked instead of failing on
        // a nullable bool.
        var chkCreateIssues = new AhCheckboxInput("Create issues for packages that do not meet compliance") { Checked = buildStage?.Configuration.CreateIssues == true };

        // Archiving counts as on only when the stored behavior is Remove. A null behavior leaves
        // the box unchecked.
        var chkArchiveBuild = new AhCheckboxInput("Archive builds") { Checked = buildStage?.Configuration.ArchiveBehavior == BuildStageArchiveBehavior.Remove };
        // Remove is the only item offered, labelled with the enum's display name. The preselected
        // value is the stored behavior's name, or null for a new stage.
        var ddlBuildArchiving = new Select([BuildStageArchiveBehavior.Remove], itemTextSelector: i => EnumClass.Create(typeof(BuildStageArchiveBehavior)).GetDisplayName(i)) { SelectedValue = buildStage?.Configuration.ArchiveBehavior?.ToString() };
        // The values are shown without group separators, so 12345 shows as "12345". MaxLength 5 also
        // limits the text that can be typed.
        var txtArchiveBuildCount = new AhTextInput { MaxLength = 5, Value = buildStage?.Configuration.ArchiveKeepCount?.ToString() };
        // Per the field description, zero disables date-based archiving, just as zero disables
        // count-based archiving in the field above.
        var txtArchiveAfterDays = new AhTextInput { Placeholder = "days", MaxLength = 5, Value = buildStage?.Configuration.ArchiveBuildDays?.ToString() };
        var chkReleaseBuild = new AhCheckboxInput("Mark build as released") { Checked = buildStage?.Configuration.ReleaseBuild == true };

        this.MainContent.Add(
            new FormFieldGroup(
                "Info",
                new FormField("Name:", txtStageName),
                new FormField("Display sequence:", txtDisplaySequence)
            ),
            new FormFieldGroup(
                "Analysis",
                new FormField(
                    "Compliance:",
                    chkCreateIssues
                )
            ),
            new FormFieldGroup(
                "Promotion",
                new FormField(
                    "Archives:",
                    chkArchiveBuild
                ),
                new FormField(
                    "Archive build:",
                    ddlBuildArchiving
                ),
                new FormField(
                    "Keep archives:",
                    new Div(
                        txtArchiveBuildCount
                    ).WithClass("auto")
                ){
                    Description = "Will keep the specified number of builds per repository, per source branch; use zero to disable count-based archiving"
                },
                new FormField(
                    "Keep builds:",
                    new Div(
                        txtArchiveAfterDays
                    ).WithClass("auto")
                )
                {
                    Description = "Will keep builds for specified number of days; use zero to disable date-based archiving"
                },
                new FormField(
                    "Mark as released:",
                    chkReleaseBuild
                )
            ),
            new ActionButtonContainer(
                new SaveButton(
                    () =>
                    {
                        // Leading and trailing spaces are removed from the name before it is
                        // stored.
                        var name = txtStageName.Value.Trim();
                        // ArchiveBehavior depends only on the checkbox. When the box is unchecked
                        // it is null, whatever the drop-down shows. When checked, the drop-down
                        // text is parsed back into the enum, for example "Remove" becomes
                        // BuildStageArchiveBehavior.Remove. The three number fields go through
                        // AH.ParseInt.
                        var config = new BuildStageConfiguration
                        {
                            DisplaySequence = AH.ParseInt(txtDisplaySequence.Value),
                            CreateIssues = chkCreateIssues.Checked,
                            ArchiveBehavior = chkArchiveBuild.Checked ? Enum.Parse<BuildStageArchiveBehavior>(ddlBuildArchiving.SelectedValue) : null,
                            ArchiveKeepCount = AH.ParseInt(txtArchiveBuildCount.Value),
                            ArchiveBuildDays = AH.ParseInt(txtArchiveAfterDays.Value),
                            ReleaseBuild = chkReleaseBuild.Checked
                        };
                        
                        // A single procedure handles both cases, chosen by BuildStageId: null for
                        // a create, the stage id for an update.
                        DB.Projects_CreateOrUpdateBuildStage(name, Persistence.SerializeToPersistedObjectXml(config), this.BuildStageId);
                        // The modal closes only after the database call has returned.
                        this.CloseModalWindow();
                    }
                )
            )
        );
    }
}
