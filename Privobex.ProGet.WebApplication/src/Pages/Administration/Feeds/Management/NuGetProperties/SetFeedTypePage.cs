/*
 * Shows a modal that lets an administrator choose whether a NuGet feed is labelled NuGet,
 * Chocolatey or PowerShell, and saves that name as the feed's type. The current type name is read
 * from the feed's database row and preselected. Save sends only the feedType_Name property, so the
 * configuration XML is left untouched.
 */
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Change Feed Type")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[CanonicalUrl("/administration/feeds/nuget/set-feed-type")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetFeedTypePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetFeedTypePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The row supplies the stored type name for the dropdown, while the loaded feed object
        // below decides whether the field is shown.
        var row = DB.Feeds_GetFeed(this.FeedId);
        var feed = ProGet.Feeds.Feed.GetFeed(this.FeedId);
        var feedType = FeedTypeInfo.GetFeedTypes().FirstOrDefault(f => f.Type == feed.FeedType);


        // Option values are the raw type names, the same strings stored in FeedType_Name, so the
        // current value preselects its option; the labels come from FeedTypes.GetName.
        var ddlFeedType = new Select
        {
            Items ={
                new Option(FeedTypes.GetName("NuGet"), "NuGet"),
                new Option(FeedTypes.GetName("Chocolatey"), "Chocolatey"),
                new Option(FeedTypes.GetName("PowerShell"), "PowerShell")
            },
            SelectedValue = row.FeedType_Name
        };

        var btnSave = new PostBackButtonLink("Save", () =>
        {
            // Passes only the type name, so no other feed property is sent with this call.
            DB.Feeds_SetFeedProperty(this.FeedId, feedType_Name: ddlFeedType.SelectedValue);
            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            new InfoBox(InfoBoxType.Info, new P("This setting only impacts what is shown in the web UI (i.e. icons and links).")),
            new SlimFormField("NuGet package type:", ddlFeedType) 
            { 
                Visible = feed is ProGet.Feeds.NuGet.NuGetFeed,
                HelpText = "Chocolatey and PowerShellGet both use NuGet packages."
            },
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
