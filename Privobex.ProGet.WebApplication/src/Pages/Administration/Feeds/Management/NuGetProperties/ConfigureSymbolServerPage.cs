/*
 * Builds a modal form that edits a NuGet feed's symbol server settings and, on Save, writes them
 * back as the feed's configuration XML. The controls are filled from the feed's loaded
 * configuration, which may be null. The Save callback captures that same configuration object,
 * creates one if it was null, copies the control values into it, serializes the whole object
 * through Feeds_SetFeedProperty and closes the modal. The warning and the legacy strip options sit
 * in Hideable containers tied to the dropdown's Legacy and Mixed values.
 */
using System;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Configure Symbol Server")]
[ModalPage]
[CanonicalUrl("/administration/feeds/nuget/configure-symbol-server")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureSymbolServerPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureSymbolServerPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when this method returns; only its configuration object is kept,
        // and the Save callback below captures it.
        using var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        var config = feed.FeedConfig;

        // Each option value is spelled as a SymbolServerSupport member name, so ToString of the
        // stored value preselects the matching option and Enum.Parse in Save maps the choice back
        // to the enum.
        var ddlSupport = new Select
        {
            Items =
            {
                new Option("None (disabled)", "Disabled"),
                new Option("Standard (.snupkg format)", "Snupkg"),
                new Option("Legacy (.symbols.nupkg format)", "Legacy"),
                new Option("Mixed (both formats)", "Mixed"),
            },
            SelectedValue = config?.SymbolServerSupport.ToString()
        };

        // With a null configuration this checkbox and the two below start unchecked, because a
        // null comparison never equals true.
        var chkStripSymbols = new AhCheckboxInput 
        { 
            LabelText = "Strip symbol files and source code from packages downloaded from this feed", 
            Checked = config?.StripSymbolFiles == true 
        };

        var chkStripSource = new AhCheckboxInput
        {
            LabelText = "Strip only source code from packages downloaded from this feed",
            Checked = config?.StripSourceCode == true
        };

        var chkStripSignature = new AhCheckboxInput
        {
            LabelText = "Remove signature file from packages downloaded from this feed",
            Checked = config?.StripSignature == true
        };

        var btnSave = new PostBackButtonLink("Save", () =>
        {
            // Creates a fresh configuration when the feed had none, so the assignments below never
            // write into a null reference.
            config ??= new();
            config.SymbolServerSupport = Enum.Parse<SymbolServerSupport>(ddlSupport.SelectedValue!);
            config.StripSymbolFiles = chkStripSymbols.Checked;
            // The source checkbox is stored as a difference from the symbols checkbox, and the
            // flag is true only when the two disagree. Example: symbols checked and source
            // unchecked gives true; both checked or both unchecked gives false.
            config.StripSourceCodeInvert = chkStripSymbols.Checked != chkStripSource.Checked;
            config.StripSignature = chkStripSignature.Checked;

            // The whole configuration object is serialized, so settings this form does not show
            // are written back with the values loaded when the page was built.
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(config));
            this.CloseModalWindow();
        });

        string hostAndScheme = this.Context.Request.Url!.GetLeftPart(System.UriPartial.Authority);

        AhControls.Add(this.MainContent,
            new Hideable(
                new InfoBox(
                    InfoBoxType.Warning,
                    "We recommend following the \"Standard\" approach of storing NuGet Packages and Symbol Packages (.snupkg format) in the same feed. Legacy Symbol Packages (.symbols.nupkg) cannot be stored in the same feed as NuGet Packages, and requires you to create two feeds or a single package that contains both symbols and libraries. See ",
                    PrivobexDocsLink.SymbolServer("Symbol and Source Server"),
                    " documentation to learn more."
                )
            ).Add(Hideable.ShowIf(ddlSupport, "Legacy")).Add(Hideable.ShowIf(ddlSupport, "Mixed")),
            new SlimFormField("Symbol server support:", ddlSupport),
            new Hideable(
                new SlimFormField(
                    "Legacy options:",
                    new Div(chkStripSymbols),
                    new Div(chkStripSource),
                    new Div(chkStripSignature)
                )
            ).Add(Hideable.ShowIf(ddlSupport, "Legacy")).Add(Hideable.ShowIf(ddlSupport, "Mixed")),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
