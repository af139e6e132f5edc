/*
 * Builds a modal form that either creates a build stage or edits the one named by the BuildStageId
 * query argument. In edit mode the stage's stored name and configuration are loaded into the
 * controls before they are laid out. The Save handler reads the controls back into a
 * BuildStageConfiguration, serialises it to persisted-object XML and passes it to the database
 * together with the stage name and the optional id. It then closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Projects
{
    [ModalPage]
    [PageTitle("Create Stage")]
    [CanonicalUrl("/administration/projects/build-stages/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    internal sealed class CreateOrEditBuildStagePage : ProGetSimplePage
    {
        /// <summary>
        /// When absent the page is in create mode. When present, that stage is loaded and the same
        /// id is sent back on save.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? BuildStageId { get; set; }

        /// <summary>
        /// Calling this without an argument yields the create URL. Passing a stage id yields the
        /// edit URL for that stage.
        /// </summary>
        public static string BuildUrl(int? buildStageId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBuildStagePage>(Arg("BuildStageId", buildStageId));

        protected override void CreateChildControls()
        {

            var txtStageName = new AhTextInput { Required = true, MaxLength = 100, FormName = "BuildStage[Name]", Placeholder = "e.g. Release, Deploy" };
            // The defaults of 10, 1 and 30 on this and the retention inputs only survive in create
            // mode, or when no stage matches the id.
            var txtDisplaySequence = new AhTextInput { Type = ValidationType.Number, Required = true, Minimum = 0, FormName = "BuildStage[DisplaySequence]", Value = "10", ToolTip = "This can be used to order build stages on the build list page" };
            var chkCreateIssues = new AhCheckboxInput { FormName = "BuildStage[CreateIssues]", Label = "Create issues for noncompliant packages built/inspected in this stage", ToolTip = "Set this field to false to collect coverage data without reporting noncompliance issues" };
            var chkArchiveBuild = new AhCheckboxInput { FormName = "BuildStage[ArchiveBuild]", Label = "Package archiving", ID = "ArchiveBuild" };
            // Option values are built with nameof, so each one is exactly an enum member name and
            // Enum.Parse in the Save handler can map it back.
            var ddlBuildArchiving = new Select(new Option(nameof(BuildStageArchiveBehavior.None)), new Option(nameof(BuildStageArchiveBehavior.All)), new Option(nameof(BuildStageArchiveBehavior.Released))) { FormName= "BuildStage[BuildArchiving]" };
            var txtArchiveBuildCount = new AhTextInput { Type = ValidationType.Number, Required = true, Minimum = 1, FormName = "BuildStage[ArchiveBuildCount]", Value = "1", ToolTip = "Retain packages level built by up to this many builds per project" };
            var txtArchiveAfterDays = new AhTextInput { Type = ValidationType.Number, Required = true, Minimum = 1, FormName = "BuildStage[ArchiveAfterDays]", Value = "30", ToolTip = "Retains any packages built in the past this many days per project" };
            var chkReleaseBuild = new AhCheckboxInput { FormName = "BuildStage[ReleaseBuild]", Label = "Release package version", ToolTip = "Packages built/inspected in this stage that are above the \"Version release level \" setting on their project will have their \"Release level\" set to reflect that. \"Release level\" is how ProGet indicates which versions of a package are recommended for use." };

            if (this.BuildStageId != null)
            {
                // All stages are fetched and filtered in memory. If the id matches nothing, config
                // is null and the form silently keeps its defaults.
                var config = DB.Projects_GetBuildStages().FirstOrDefault(s => s.ProjectBuildStage_Id == this.BuildStageId);
                if (config != null)
                {
                    txtStageName.Value = config.ProjectBuildStage_Name;
                    // A stored null sequence sets the box to null, which replaces the default "10"
                    // rather than keeping it.
                    txtDisplaySequence.Value = config.Configuration.DisplaySequence?.ToString();
                    chkCreateIssues.Checked = config.Configuration.CreateIssues;
                    // Archiving counts as on exactly when a behavior is stored, so a stage with
                    // ArchiveBehavior null shows the box unchecked and the dropdown with no stored
                    // selection.
                    chkArchiveBuild.Checked = config.Configuration.ArchiveBehavior != null;
                    ddlBuildArchiving.SelectedValue = config.Configuration.ArchiveBehavior?.ToString();
                    txtArchiveBuildCount.Value = config.Configuration.ArchiveKeepCount?.ToString();
                    txtArchiveAfterDays.Value = config.Configuration.ArchiveBuildDays?.ToString();
                    chkReleaseBuild.Checked = config.Configuration.ReleaseBuild;
                }
            }

            // The retention row is wrapped in a Hideable tied to the archiving checkbox, so it
            // only shows while archiving is checked.
            this.MainContent.Add(
                new SlimFormField("Stage name:", txtStageName) { Category = "Stage Settings" },
                new SlimFormField("Stage order:", txtDisplaySequence) { Category = "Stage Settings" },
                new SlimFormField(null, chkCreateIssues) { Category = "Issue Options" },
                new SlimFormField(null, chkArchiveBuild, ddlBuildArchiving) { Category = "Update Options" },
                new Hideable(
                    new SlimFormField(
                        "Retain packages from:",
                        new SimplePageControl(
                            "up to ",
                            txtArchiveBuildCount,
                            " builds older than ",
                            txtArchiveAfterDays,
                            " days old"
                        )
                    ) { Category = "Update Options" }
                ) { Hideable.ShowIfChecked(chkArchiveBuild) },
                new SlimFormField(null, chkReleaseBuild) { Category = "Update Options" }
            );
            // The title is chosen from the query argument alone, so an unmatched id still reads
            // "Edit Stage".
            this.Title = this.BuildStageId == null ? "Create Stage" : "Edit Stage";

            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // This closure runs on postback and reads the controls as submitted, not
                        // as they were filled during load.
                        var stageName = txtStageName.Value.Trim();
                        var configuration = new BuildStageConfiguration
                        {
                            DisplaySequence = AH.ParseInt(txtDisplaySequence.Value),
                            CreateIssues = chkCreateIssues.Checked,
                            ArchiveBehavior = chkArchiveBuild.Checked ? Enum.Parse<BuildStageArchiveBehavior>(ddlBuildArchiving.SelectedValue) : null,
                            ArchiveKeepCount = AH.ParseInt(txtArchiveBuildCount.Value),
                            ArchiveBuildDays = AH.ParseInt(txtArchiveAfterDays.Value),
                            ReleaseBuild = chkReleaseBuild.Checked
                        };

                        // The configuration is stored as persisted-object XML, and the id is
                        // passed through so the database call can tell a new stage (null) from an
                        // update.
                        DB.Projects_CreateOrUpdateBuildStage(stageName, Persistence.SerializeToPersistedObjectXml(configuration), this.BuildStageId);

                        this.CloseModalWindow();
                    })
                )
            );
        }
    }
}
