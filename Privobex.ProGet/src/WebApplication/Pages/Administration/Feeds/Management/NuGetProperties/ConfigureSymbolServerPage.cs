/*
 * Renders a modal form that edits how a NuGet feed handles symbol packages and which files it
 * strips from downloaded packages, then saves those settings into the feed's serialized
 * configuration. CreateChildControls loads the feed once and fills a dropdown and three checkboxes
 * from its config. It also registers a Save postback whose closure captures that same config
 * object and those controls. On Save, the closure copies the control values into the config,
 * serializes the whole object to XML, stores it through the feed property call and closes the
 * modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Configure Symbol Server")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/configure-symbol-server")]
internal sealed class ConfigureSymbolServerPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Bound from the FeedId query-string argument, which BuildUrl emits under the same name; the
    /// explicit interface member exposes it as a nullable id for feed scoping.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureSymbolServerPage>(Arg("FeedId", feedId));
    }
    protected override void CreateChildControls()
    {
        using var feed = NuGetFeed.GetNuGetFeed(this.FeedId)!;
        var config = feed.FeedConfig;
        var ddlSupport = new Select(
            new Option("None (disabled)", "Disabled"),
            new Option("Standard (.snupkg format)", "Snupkg"),
            new Option("Legacy (.symbols.nupkg format)", "Legacy"),
            new Option("Mixed (both formats)", "Mixed")
        )
        {
            SelectedValue = config?.SymbolServerSupport.ToString()
        };
        var chkStripSymbols = new AhCheckboxInput
        {
            LabelText = "Strip symbol files and source code from packages downloaded from this feed",
            Checked = config?.StripSymbolFiles ?? false
        };
        var chkStripSource = new AhCheckboxInput
        {
            LabelText = "Strip only source code from packages downloaded from this feed",
            Checked = config?.StripSourceCode ?? false
        };
        var chkStripSignature = new AhCheckboxInput
        {
            LabelText = "Remove signature file from packages downloaded from this feed",
            Checked = config?.StripSignature ?? false
        };

        var actionButton = new PostBackButtonLink("Save", () =>
        {
            // Enum.Parse reads the selected option value as a SymbolServerSupport member name, so
            // option values must stay spelled like the enum members; a name that matches no member
            // throws.
            config!.SymbolServerSupport = Enum.Parse<SymbolServerSupport>(ddlSupport.SelectedValue!);
            config.StripSymbolFiles = chkStripSymbols.Checked;
            config.StripSourceCodeInvert = !(chkStripSymbols.Checked == chkStripSource.Checked);
            config.StripSignature = chkStripSignature.Checked;

            // The whole config object is serialized, so every other property as loaded when the
            // page was built is written back along with these four.
            var persistedConfig = Persistence.SerializeToPersistedObjectXml(config);
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: persistedConfig);
            CloseModalWindow();
        });

        this.MainContent.Add(
            new Hideable(
                new InfoBox(InfoBoxType.Warning,
                    "We recommend following the \"Standard\" approach of storing NuGet Packages and Symbol Packages (.snupkg format) " +
                    "in the same feed. Legacy Symbol Packages (.symbols.nupkg) cannot be stored in the same " +
                    "feed as NuGet Packages, and requires you to create two feeds or a single package that contains both " +
                    "symbols and libraries. See ", PrivobexDocsLink.SymbolServer("Symbol and Source Server"), " documentation to learn more."
                )
            )
            {
                // Both rules watch the same dropdown, so the warning shows for Legacy or Mixed and
                // stays hidden for Disabled and Snupkg; the legacy options group below uses the
                // same pair.
                Hideable.ShowIf(ddlSupport, "Legacy"),
                Hideable.ShowIf(ddlSupport, "Mixed")
            },
            new SlimFormField("Symbol server support:", ddlSupport),
            new Hideable(
                new SlimFormField("Legacy options:",
                    new Div(chkStripSymbols),
                    new Div(chkStripSource),
                    new Div(chkStripSignature)
                )
            )
            {
                Hideable.ShowIf(ddlSupport, "Legacy"),
                Hideable.ShowIf(ddlSupport, "Mixed")
            },
            new ActionButtonContainer(actionButton, new CloseModalButtonLink())
        );
    }
}
