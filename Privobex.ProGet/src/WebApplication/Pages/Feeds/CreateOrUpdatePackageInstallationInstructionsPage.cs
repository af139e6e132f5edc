/*
 * Renders a modal form that creates, edits or duplicates one installation instruction of a feed,
 * and saves whether it is hidden from users in the feed's configuration. CreateChildControls loads
 * the feed, looks up the instruction named in the query string and derives the isNew, isCustom and
 * isHidden flags, which set the title, which fields are read-only and which info box and buttons
 * appear. The Save button posts back to the local PersistAsync, which reaches those controls and
 * flags through the closure. Only a custom instruction is written to the database, which yields
 * its id. The hidden-names list is then adjusted and the serialized feed configuration is stored,
 * before the modal closes and refreshes its parent.
 */
using Privobex.ProGet.Data;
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
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage(MinimumWidth = 700, MinimumHeight = 480)]

[CanonicalUrl("/feed/edit-package-install-instructions")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class CreateOrUpdatePackageInstallationInstructionsPage : ProGetSimplePage
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string InstructionId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public bool Duplicate { get; set; }

    /// <summary>
    /// A null instructionId opens a blank create form, while an existing id with duplicate set to
    /// true opens a copy of that instruction.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string instructionId = null, bool duplicate = false)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrUpdatePackageInstallationInstructionsPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(InstructionId), instructionId),
            Arg(nameof(Duplicate), duplicate)
        );
    }
    protected override void CreateChildControls()
    {
        var feed = Feed.GetFeed(this.FeedId);

        // With no id the title starts with "Create", with an id and Duplicate it starts with
        // "Duplicate", and otherwise with "Update".
        this.Title = (this.InstructionId == null ? "Create" : (this.Duplicate ? "Duplicate" : "Update")) + " " + feed.FeedName + " Package Installation Instructions";

        // When no instruction has this id, as when creating, the result is null, so later reads
        // use null-conditional access.
        var instruction = FeedWebAss.GetAllPackageInstallInstructions(feed).SingleOrDefault(i => i.Id == this.InstructionId);
        // A feed with no hidden list counts as not hidden.
        var isHidden = feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(this.InstructionId) ?? false;
        // Duplicating counts as new, so a copy of a built-in instruction becomes editable while
        // the built-in itself stays read-only.
        var isNew = string.IsNullOrWhiteSpace(this.InstructionId) || this.Duplicate;
        var isCustom = isNew || (instruction?.IsCustom ?? false);

        var txtName = new AhTextInput { Value = instruction?.Name, Required = true, MaxLength = 50, ReadOnly = !isCustom };
        var txtInstruction = new SimpleCodeEditor { ID = "txtInstruction", Width = 670, Height = 250, Mode = "markdown", DarkMode = UserConfig.DarkMode, Text = instruction?.Instruction, ReadOnly = !isCustom };
        var cbHide = new AhCheckboxInput("Hide from users") { Checked = isHidden };
        // This checkbox shows only while duplicating, and its label adds "(built-in)" after the
        // name of a source that is not custom.
        var cbHideDuplicated = new AhCheckboxInput("Hide \"" + instruction?.Name + (instruction?.IsCustom ?? false ? string.Empty : "(built-in)") + "\" from users") { Visible = this.Duplicate };

        this.MainContent.Add(

            new InfoBox(InfoBoxType.Attention,
                new B("This is a built-in installation instruction. "),
                "You can only activate or deactivate this instruction.  To edit the content, you should ",
                new A(BuildUrl(FeedId, InstructionId, true), "duplicate this instruction"),
                " as a custom instruction."
                ) { Visible = !isCustom },

            new InfoBox(InfoBoxType.Information, "Package installation allows the use of a subset of runtime variables.  See our ", PrivobexDocsLink.FeedUsageInstructions("Customizing Usage/Installation Instructions"), " documentation for which variables are supported for your feed.") { Visible = isCustom },

            new SlimFormField("Name", txtName),
            new SlimFormField("Instructions") { Style = "border-bottom: none", HelpText = "Custom instructions use MarkDown syntax" },

            txtInstruction,
            new SimpleServerValidator(() =>
            {
                // Whitespace-only content fails validation just like empty content.
                if (!string.IsNullOrWhiteSpace(txtInstruction.Text))
                    return new ValidationResults(true);

                return new ValidationResults(false, "Required");
            }),

            new SlimFormField("Options", new Div(
                cbHide,
                new Br(),
                cbHideDuplicated
            )) { Style = "border-top: 1px solid #dddddd; margin-top: 15px;" },

            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BuildUrl(FeedId, this.InstructionId, duplicate: true), "Duplicate") { Solid = false, Color = ButtonColor.Blue, Visible = (isNew == false && Duplicate == false) }
                ),

                new PostBackButtonLink("Save", PersistAsync),
                new CloseModalButtonLink("Cancel")
            )
        );
        // This runs on the Save postback and does nothing when any validator failed.
        async Task PersistAsync()
        {
            if (this.IsValid)
            {
                int instructionId;

                string id;
                // A built-in instruction is never written to the database, so only its hidden
                // state is saved, under its existing id.
                if (!isCustom)
                {
                    id = this.InstructionId;
                }
                else
                {
                    // A null id makes the database create a row. For example, an id of "12" passes
                    // 12 and updates that row, but the same id with Duplicate passes null, and so
                    // does any id that does not parse as an integer.
                    var idValue = await DB.Packages_CreateOrUpdateInstallInstructionsAsync(
                        feedId: this.FeedId,
                        PackageInstallInstruction_Name: txtName.Value,
                        PackageInstallInstruction_Instructions: txtInstruction.Text,
                        PackageInstallInstruction_Id: this.Duplicate || !int.TryParse(this.InstructionId, out instructionId)
                            ? null
                            : instructionId
                    );

                    // The id returned by the database becomes the key used in the hidden list
                    // below.
                    id = idValue.ToString();
                }

                if (cbHide.Checked)
                {
                    string[] hidden = [id];
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames == null
                        ? hidden
                        : (feed.FeedConfig.HiddenPackageInstallInstructionNames?.Concat(hidden).ToArray() ?? hidden);

                    DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig:Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                }
                else if (feed.FeedConfig.HiddenPackageInstallInstructionNames != null)
                {
                    // Unchecking removes every entry equal to this id; when the list is null,
                    // nothing is saved.
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames?.Where(i => i != id).ToArray();

                    DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                }

                if (cbHideDuplicated.Checked)
                {
                    // This hides the source of the copy, so users see only the new duplicate.
                    string[] hidden = [instruction.Id];
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames == null
                        ? hidden
                        : (feed.FeedConfig.HiddenPackageInstallInstructionNames?.Concat(hidden).ToArray() ?? hidden);

                    DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                }
                // Refreshing the parent makes the instruction list show the saved name and hidden
                // state.
                this.CloseModalWindow(refreshParent: true);
            }
        }
    }
}
