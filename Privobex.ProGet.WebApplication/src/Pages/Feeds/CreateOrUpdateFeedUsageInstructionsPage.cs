/*
 * Modal form for adding, editing or duplicating one usage instruction of a feed, and for choosing
 * whether it is hidden from users. The query string supplies the feed, an optional instruction id
 * and a Duplicate flag. From these the page works out whether it is creating (no id, or
 * duplicating) and whether the content may be edited (custom instructions only). Saving writes
 * custom content to the database, then changes the feed's list of hidden instruction ids in its
 * FeedConfig and persists that config as XML, before closing the modal and reloading the page
 * beneath.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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
    /// Modal page that allows creating or updating a feed's Usage Instructions
    /// </summary>
    [CanonicalUrl("/feed/edit-usage-instructions")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
    internal sealed class CreateOrUpdateFeedUsageInstructionsPage : ProGetSimplePage
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }

        /// <summary>
        /// Null or blank means a new instruction. For custom instructions the id is parsed as an
        /// integer on save; for built-in ones the string is used as is.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? FeedUsageInstructionId { get; set; }
        
        /// <summary>
        /// When true, the instruction named by FeedUsageInstructionId is only the source to copy
        /// from, and saving creates a new custom instruction.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Duplicate { get; set; }

        /// <summary>
        /// Leaving both optional arguments at their defaults gives the URL for creating a new
        /// instruction.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string? feedUsageInstructionId = null, bool duplicate = false)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrUpdateFeedUsageInstructionsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(FeedUsageInstructionId), feedUsageInstructionId), Arg(nameof(Duplicate), duplicate));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var feed = Feed.GetFeed(this.FeedId);

            // Create only when no id is passed; any id, with or without Duplicate, gives Update.
            this.Title = (this.FeedUsageInstructionId == null ? "Create" : "Update") + " " + feed.FeedName + " Usage Instructions";

            // Null when no id was passed or no instruction of this feed has that id; the fields
            // below then start empty.
            var instruction = await FeedUrlProvider.GetFeedUsageInstructionsAsync(feed).SingleOrDefaultAsync(i => i.Id == this.FeedUsageInstructionId);

            // A missing hidden list yields null here, and the == true comparison reads that as not
            // hidden.
            bool hidden = feed.FeedConfig.HiddenUsageInstructionNames?.Contains(this.FeedUsageInstructionId!) == true;
            bool isNew = string.IsNullOrWhiteSpace(this.FeedUsageInstructionId) || this.Duplicate;
            // Duplicating counts as new, so a copy of a built-in instruction becomes editable
            // custom content. Opening a built-in instruction directly gives isCustom false, which
            // makes name and text read-only and reduces Save to changing the hidden list.
            bool isCustom = isNew || instruction?.IsCustom == true;

            var txtName = new AhTextInput  { Value = instruction?.Name, Required = true, MaxLength = 50, ReadOnly = !isCustom };
            var txtInstruction = new SimpleCodeEditor() { ID = nameof(txtInstruction), Width = 670, Height = 290, Mode = "markdown", DarkMode = UserConfig.DarkMode, Text = instruction?.Instruction, ReadOnly = !isCustom };

            var cbHide = new AhCheckboxInput("Hide from users") { Checked = hidden };
            // Visible only while duplicating. Its label names the source instruction and adds a
            // built-in marker when it is not custom, so the original can be hidden in the same
            // save.
            var cbHideDuplicated = new AhCheckboxInput("Hide \"" + instruction?.Name + (instruction?.IsCustom == true ? string.Empty : "(built-in)") + "\" from users") { Visible = this.Duplicate };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Informational,
                    new B("This is a built-in feed usage instruction. "),
                    "You can only activate or deactivate this instruction.  To edit the content, you should ",
                    new A(BuildUrl(this.FeedId, feedUsageInstructionId: this.FeedUsageInstructionId, duplicate: true), "duplicate this instruction"),
                    " as a custom instruction.")
                {
                    // The built-in notice appears exactly when editing is blocked, and it links to
                    // the duplicate flow for this instruction.
                    Visible = !isCustom
                },
                new SlimFormField("Name", txtName),
                new SlimFormField("Instructions:")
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
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, feedUsageInstructionId: this.FeedUsageInstructionId, duplicate: true), "Duplicate")
                    {
                        Solid = false,
                        Color = ButtonColor.Info,
                        Visible = !isNew && !this.Duplicate
                    }),
                    new PostBackButtonLink(
                        "Save",
                        async () =>
                        {
                            // When validation fails, nothing is written and the modal stays open.
                            if (this.IsValid)
                            {
                                string id;
                                if (!isCustom)
                                {
                                    // Built-in content is never written; the existing id is used
                                    // only to change the hidden list.
                                    id = this.FeedUsageInstructionId!;
                                }
                                else
                                {
                                    // Passes null as the existing id to create an instruction, or
                                    // the parsed id to update one. For example, id "12" without
                                    // Duplicate updates instruction 12, while id "12" with
                                    // Duplicate, or no id at all, creates a new one. The id the
                                    // database returns is used from here on.
                                    id = (await DB.FeedUsageInstructions_CreateOrUpdateUsageInstructionsAsync(
                                        this.FeedId,
                                        txtName.Value!,
                                        txtInstruction.Text,
                                        this.Duplicate || !int.TryParse(this.FeedUsageInstructionId, out int d) ? null : d
                                    )).ToString()!;
                                }

                                // The hidden list holds instruction ids: checked appends this id,
                                // unchecked removes every copy of it, and each change rewrites the
                                // feed's whole FeedConfig as XML.
                                if (cbHide.Checked)
                                {
                                    var toAdd = new[] { id };
                                    if (feed.FeedConfig.HiddenUsageInstructionNames == null)
                                    {
                                        feed.FeedConfig.HiddenUsageInstructionNames = toAdd;
                                    }
                                    else
                                    {
                                        feed.FeedConfig.HiddenUsageInstructionNames =
                                            feed.FeedConfig.HiddenUsageInstructionNames?.Concat(toAdd).ToArray()
                                            ?? toAdd;
                                    }

                                    DB.Feeds_SetFeedProperty(feed.FeedId, hideUsageInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }
                                else if(feed.FeedConfig.HiddenUsageInstructionNames != null)
                                {
                                    // Reached only when a hidden list already exists; with no list
                                    // and the box unchecked, nothing is persisted.
                                    feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames?.Where(i => i != id).ToArray();

                                    DB.Feeds_SetFeedProperty(feed.FeedId, hideUsageInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }

                                if (cbHideDuplicated.Checked)
                                {
                                    // Adds the source instruction's id, not the new copy's, so the
                                    // original can be hidden alongside whatever was chosen for the
                                    // copy.
                                    var toAdd = new[] { instruction!.Id };
                                    if (feed.FeedConfig.HiddenUsageInstructionNames == null)
                                    {
                                        feed.FeedConfig.HiddenUsageInstructionNames = toAdd;
                                    }
                                    else
                                    {
                                        feed.FeedConfig.HiddenUsageInstructionNames =
                                            feed.FeedConfig.HiddenUsageInstructionNames?.Concat(toAdd).ToArray()
                                            ?? toAdd;
                                    }

                                    // Within one save this can persist FeedConfig a second time,
                                    // now holding both changes.
                                    DB.Feeds_SetFeedProperty(feed.FeedId, hideUsageInstructions_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                                }

                                // Closes the modal and asks for the page behind it to reload.
                                this.CloseModalWindow(reloadPage: true);
                            }
                        }),
                    new CloseModalButtonLink("Cancel")
                )
            );
        }
    }
}
