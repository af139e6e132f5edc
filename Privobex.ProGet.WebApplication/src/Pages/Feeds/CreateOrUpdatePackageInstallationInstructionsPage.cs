/*
 * Modal form for a feed's package installation instructions. It creates a new instruction, edits a
 * custom one, or copies an existing one into a new custom instruction, and sets whether it is
 * hidden from users. The FeedId, optional InstructionId and Duplicate query arguments decide the
 * mode, and built-in instructions stay read-only so that only their hidden flag can change. On
 * Save the custom text goes to Packages_CreateOrUpdateInstallInstructionsAsync, and the resulting
 * id is added to or removed from HiddenPackageInstallInstructionNames. That config is then
 * persisted as XML through Feeds_SetFeedProperty, and the modal closes with a reload.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// Modal page that allows creating or updating a feed's package install instructions
    /// </summary>
    [CanonicalUrl("/feed/edit-package-install-instructions")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
    internal sealed class CreateOrUpdatePackageInstallationInstructionsPage : ProGetSimplePage
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }

        /// <summary>
        /// Absent or blank for a new instruction. A custom instruction's id must parse as an
        /// integer to be updated rather than created again.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? InstructionId { get; set; }
        
        /// <summary>
        /// Marks InstructionId as the source to copy; the saved result is always a new custom
        /// instruction.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Duplicate { get; set; }

        /// <summary>
        /// With only a feed id, the URL opens the form empty for a new instruction.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string? instructionId = null, bool duplicate = false)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrUpdatePackageInstallationInstructionsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(InstructionId), instructionId), Arg(nameof(Duplicate), duplicate));
        }

        protected override void CreateChildControls()
        {
            var feed = Feed.GetFeed(this.FeedId);

            // Three titles: no id gives Create, an id with Duplicate gives Duplicate, and an id
            // alone gives Update.
            this.Title = (this.InstructionId == null ? "Create" : (this.Duplicate ? "Duplicate" : "Update")) + " " + feed.FeedName + " Package Installation Instructions";

            // SingleOrDefault gives null when nothing matches and throws if more than one of the
            // feed's instructions has this id.
            var instruction = FeedUrlProvider.GetPackageInstallInstructionsByFeed(feed).SingleOrDefault(i => i.Id == this.InstructionId);

            // With no hidden list the comparison is null, not true, so the box starts unchecked.
            bool hidden = feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(this.InstructionId!) == true;
            bool isNew = string.IsNullOrWhiteSpace(this.InstructionId) || this.Duplicate;
            // Only built-in instructions opened for editing, not for duplication, end up with
            // isCustom false; that locks the name and text and leaves Save just the hide option.
            bool isCustom = isNew || instruction?.IsCustom == true;

            var txtName = new AhTextInput  { Value = instruction?.Name, Required = true, MaxLength = 50, ReadOnly = !isCustom };
            var txtInstruction = new SimpleCodeEditor() { ID = nameof(txtInstruction), Width = 670, Height = 250, Mode = "markdown", DarkMode = UserConfig.DarkMode, Text = instruction?.Instruction, ReadOnly = !isCustom };

            var cbHide = new AhCheckboxInput("Hide from users") { Checked = hidden };
            // Visible only with Duplicate set. It lets the user hide the instruction being copied,
            // and its label appends a built-in marker when the source is not custom.
            var cbHideDuplicated = new AhCheckboxInput("Hide \"" + instruction?.Name + (instruction?.IsCustom == true ? string.Empty : "(built-in)") + "\" from users") { Visible = this.Duplicate };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Informational,
                    new B("This is a built-in installation instruction. "),
                    "You can only activate or deactivate this instruction.  To edit the content, you should ",
                    new A(BuildUrl(this.FeedId, instructionId: this.InstructionId, duplicate: true), "duplicate this instruction"),
                    " as a custom instruction.")
                {
                    // This notice and the variables help box that follows test opposite values of
                    // isCustom, so exactly one of them is shown.
                    Visible = !isCustom
                },
                new InfoBox(InfoBoxType.Help,
                    "Package installation allows the use of a subset of runtime variables.  See our ",
                    Controls.PrivobexDocsLink.FeedUsageInstructions("Customizing Usage/Installation Instructions"),
                    " documentation for which variables are supported for your feed."
                )
                {
                    Visible = isCustom
                },
                new SlimFormField("Name", txtName),
                new SlimFormField("Instructions")
                {
                    Style = "border-bottom: none",
                    HelpText = "Custom instructions use MarkDown syntax"
                },
                txtInstruction,
                new SimpleServerValidator(() => !string.IsNullOrWhiteSpace(txtInstruction.Text) ? new ValidationResults(true) : new ValidationResults(false, "Required")),
                new SlimFormField("Options", new Div(
                    cbHide,
                    new Br(),
                    cbHideDuplicated
                ))
                {
                    Style = "border-top: 1px solid #dddddd; margin-top: 15px;"
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, instructionId: this.InstructionId, duplicate: true), "Duplicate")
                    {
                        Solid = false,
                        Color = ButtonColor.Info,
                        Visible = !isNew && !this.Duplicate
                    }),
                    new PostBackButtonLink(
                        "Save",
                        async () =>
                        {
                            // Validation runs first; if it fails, nothing is saved and the modal
                            // stays open.
                            if (this.IsValid)
                            {
                                string id;
                                if (!isCustom)
                                {
                                    // A built-in instruction keeps its own string id, and its
                                    // content is not sent to the database.
                                    id = this.InstructionId!;
                                }
                                else
                                {
                                    // Sends null as the existing id to create, or the parsed
                                    // integer to update. For example, InstructionId "7" without
                                    // Duplicate updates instruction 7, while "7" with Duplicate,
                                    // or no id, creates a new one; the database's returned id
                                    // replaces it from here on.
                                    id = (await DB.Packages_CreateOrUpdateInstallInstructionsAsync(
                                        this.FeedId,
                                        txtName.Value!,
                                        txtInstruction.Text,
                                        this.Duplicate || !int.TryParse(this.InstructionId, out int d) ? null : d
                                    )).ToString()!;
                                }

                                // Checked appends the id to the hidden list, creating the list if
                                // it is null; unchecked strips every occurrence from an existing
                                // list. Either change is persisted by serializing the whole
                                // FeedConfig.
                                if (cbHide.Checked)
                                {
                                    var toAdd = new[] { id };
                                    if (feed.FeedConfig.HiddenPackageInstallInstructionNames == null)
                                    {
                                        feed.FeedConfig.HiddenPackageInstallInstructionNames = toAdd;
                                    }
                                    else
                                    {
                                        feed.FeedConfig.HiddenPackageInstallInstructionNames =
                                            feed.FeedConfig.HiddenPackageInstallInstructionNames?.Concat(toAdd).ToArray()
                                            ?? toAdd;
                                    }

                                    DB.Feeds_SetFeedProperty(feed.FeedId, hidePackageInstallInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }
                                else if(feed.FeedConfig.HiddenPackageInstallInstructionNames != null)
                                {
                                    // Runs only when a hidden list exists, so an unchecked box
                                    // with no list writes nothing.
                                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames?.Where(i => i != id).ToArray();

                                    DB.Feeds_SetFeedProperty(feed.FeedId, hidePackageInstallInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }

                                if (cbHideDuplicated.Checked)
                                {
                                    // The source instruction's id, not the new copy's, is hidden
                                    // here.
                                    var toAdd = new[] { instruction!.Id };
                                    if (feed.FeedConfig.HiddenPackageInstallInstructionNames == null)
                                    {
                                        feed.FeedConfig.HiddenPackageInstallInstructionNames = toAdd;
                                    }
                                    else
                                    {
                                        feed.FeedConfig.HiddenPackageInstallInstructionNames =
                                            feed.FeedConfig.HiddenPackageInstallInstructionNames?.Concat(toAdd).ToArray()
                                            ?? toAdd;
                                    }

                                    // May be the second persist of FeedConfig in the same save,
                                    // now carrying both hide changes.
                                    DB.Feeds_SetFeedProperty(feed.FeedId, hidePackageInstallInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }

                                // Closes the modal and asks for the page beneath to reload.
                                this.CloseModalWindow(reloadPage: true);
                            }
                        }),
                    new CloseModalButtonLink("Cancel")
                )
            );
        }
    }
}
