/*
 * Shows a modal form to create, edit or duplicate one usage instruction of a feed, and to hide
 * instructions from users. The query string decides the mode. With no instruction id, or with
 * Duplicate set, a new custom row is made. A custom id is edited in place, and a built-in id
 * leaves only the hide options editable. On Save, the text of a custom instruction is written
 * through DB. The feed's hidden-instruction list in FeedConfig is then changed and the whole
 * config is stored with Feeds_SetFeedProperty before the modal closes.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[CanonicalUrl("/feed/edit-usage-instructions")]
[ModalPage( MinimumWidth = 700, MinimumHeight = 480 )]
[SecuredTaskRequired( ProGetSecuredTask.ManageFeeds )]
internal sealed class CreateOrUpdateFeedUsageInstructionsPage : ProGetSimplePage
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? FeedUsageInstructionId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool Duplicate { get; set; }

    public static string BuildUrl(FeedId feedId, string? feedUsageInstructionId = null, bool duplicate = false) => HttpArgumentProvider.BuildUrl<CreateOrUpdateFeedUsageInstructionsPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(FeedUsageInstructionId), feedUsageInstructionId),
        Arg(nameof(Duplicate), duplicate)
        );

    protected override void CreateChildControls()
    {
        var feed = Feed.GetFeed(this.FeedId);
        // The title depends only on whether an id was passed, so a duplicate, which carries the
        // source id, is titled as an update.
        Title = $"{(FeedUsageInstructionId == null ? "Create" : "Update")} {feed.FeedName} Usage Instructions";
        // SingleOrDefault gives null when no instruction of the feed has this id and throws if
        // several do.
        var instruction = FeedWebAss
            .GetAllFeedUsageInstructions(feed)
            .SingleOrDefault(i=> i.Id == FeedUsageInstructionId);
        // Comparing with true treats a missing hidden list as not hidden. When duplicating, this
        // reflects the source instruction's state, although Save applies the checkbox to the new
        // copy's id.
        bool isHidden = feed.FeedConfig.HiddenUsageInstructionNames?.Contains(FeedUsageInstructionId) == true;

        bool createNew = string.IsNullOrWhiteSpace(FeedUsageInstructionId) || Duplicate;
        // isCustom is false only for an existing built-in instruction. In that case its name and
        // text are read-only, and the info box offers duplication instead.
        bool isCustom = createNew || instruction?.IsCustom == true || Duplicate;
        var txtName = new AhTextInput
        {
            Value = instruction?.Name,
            Required = true,
            MaxLength = 50,
            ReadOnly = !isCustom
        };
        var txtInstruction = new SimpleCodeEditor
        {
            ID = "txtInstruction",
            Width = 670,
            Height = 290,
            Mode = "markdown",
            DarkMode = UserConfig.DarkMode,
            Text = instruction?.Instruction,
            ReadOnly = !isCustom
        };
        var cbHide = new AhCheckboxInput("Hide from users")
        {
            Checked = isHidden,
        };
        // This checkbox is visible only while duplicating. Its label names the source and appends
        // "(built-in)" when the source is not custom.
        var cbHideDuplicated = new AhCheckboxInput($"Hide \"{instruction?.Name}{(instruction?.IsCustom == true ? string.Empty : "(built-in)")}\" from users")
        {
            Visible = Duplicate
        };

        var fc = this.MainContent;
        fc.Add(
            new InfoBox(InfoBoxType.Information,
                new B("This is a built-in feed usage instruction. "),
                "You can only activate or deactivate this instruction.  To edit the content, you should ",
                new A(BuildUrl(FeedId, FeedUsageInstructionId, duplicate: true), "duplicate this instruction"),
                " as a custom instruction."
            )
            { Visible = !isCustom },
            new SlimFormField("Name", txtName),
            new SlimFormField("Instructions:")
            {
                Style = "border-bottom: none",
                HelpText = "Custom instructions use MarkDown syntax"
            },
            txtInstruction,
            new SimpleServerValidator(() => !string.IsNullOrWhiteSpace(txtInstruction.Text)
                ? new ValidationResults(true) : new ValidationResults(false, "Required")
                ),
            new SlimFormField("Options", new Div(cbHide, new Br(), cbHideDuplicated))
            {
                Style= "border-top: 1px solid #dddddd; margin-top: 15px;"
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BuildUrl(FeedId, FeedUsageInstructionId, duplicate: true), "Duplicate")
                    { Solid = false, Color = ButtonColor.Secondary, Visible = !createNew && !Duplicate}
                 ),
                new PostBackButtonLink("Save", () => {
                    // For a custom instruction, the database call creates or updates the row and
                    // returns its id. A duplicate passes a null id so that a new row is made, and
                    // an id that does not parse as an integer also passes null. A built-in
                    // instruction keeps its own id, which is set because isCustom is false only
                    // when an id was given. For example, duplicating "7" saves a new row, say 12,
                    // and the hide steps below use "12".
                    string id = isCustom
                     ? DB.FeedUsageInstructions_CreateOrUpdateUsageInstructions(
                             this.FeedId,
                             txtName.Value,
                             txtInstruction.Text,
                             Duplicate ? null : int.TryParse(FeedUsageInstructionId, out var _id) ? _id : null
                             ).FeedUsageInstruction_Id.ToString()
                      : FeedUsageInstructionId!;

                    // save usage instructions
                    if (cbHide.Checked)
                    {
                        var ids = new[] { id };
                        // The id is appended to the list, or becomes the whole list when none
                        // exists. The full FeedConfig is then serialized and stored.
                        feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames == null
                                  ? ids
                                  : feed.FeedConfig.HiddenUsageInstructionNames?.Concat(ids).ToArray() ?? ids;
                        DB.Feeds_SetFeedProperty(
                            feedId: feed.FeedId,
                            feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                       );
                    }
                    else
                    {
                        // Unchecking removes every entry equal to the id. With no list there is
                        // nothing to remove, and nothing is written.
                        if (feed.FeedConfig.HiddenUsageInstructionNames != null)
                        {
                            feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames?
                            .Where(i => i != id)
                            .ToArray();
                            DB.Feeds_SetFeedProperty(
                                feedId: feed.FeedId,
                                feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                           );
                        }
                    }

                    // Hides the source of a duplicate. feed.FeedConfig was changed in place above,
                    // so this builds on that change and stores the config again. In the example,
                    // "7" is hidden, and "12" is hidden too if Hide was checked.
                    if (cbHideDuplicated.Checked && instruction != null)
                    {
                        var originalIds = new[] { instruction.Id };
                        feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames == null
                                  ? originalIds
                                  : feed.FeedConfig.HiddenUsageInstructionNames?.Concat(originalIds).ToArray() ?? originalIds;
                        DB.Feeds_SetFeedProperty(
                            feedId: feed.FeedId,
                            feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                       );
                    }

                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink("Cancel")
             )
        );

    }
}
