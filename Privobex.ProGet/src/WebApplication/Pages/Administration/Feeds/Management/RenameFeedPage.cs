/*
 * Renames one feed from a modal page, with the feed chosen by the FeedId query argument. The new
 * name goes through a server-side validator that rejects any name URL escaping would change and
 * any name another feed already uses, compared without regard to case. The save button's postback
 * stores the trimmed name and closes the modal. An information box links to the alternate-names
 * page for the same feed.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Rename Feed")]
[CanonicalUrl("/administration/feeds/rename-feed")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class RenameFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<RenameFeedPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);

        var txtFeedName = new AhTextInput()
        {
            Required = true,
            MaxLength = 50,
            ServerValidate = value =>
            {
                // Trimming here and again in the save handler keeps the stored name identical to
                // the one that was checked.
                var name = value.Trim();

                // EscapeDataString leaves only letters, digits and - . _ ~ unchanged, so "new
                // feed" becomes "new%20feed" and fails, while "new-feed" passes.
                if (Uri.EscapeDataString(name) != name)
                    return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");

                if (DB.Feeds_GetFeeds(IncludeInactive_Indicator: true).Any(f => string.Equals(f.Feed_Name, name, StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");

                // Reached only when both checks pass.
                return default;
            }
        };

        var saveBtn = new PostBackButtonLink("Rename Feed", () =>
        {
            DB.Feeds_SetFeedProperty(this.FeedId, txtFeedName.Value.Trim());
            base.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Success, new P("Renaming a feed will change its endpoint URL. Considering ", new A(EditAlternateNamesPage.BuildUrl(this.FeedId), "setting alternate names")), " to allow the feed to be accessed by its old name."),
            new SlimFormField("Feed name:", feed.Feed_Name),
            new SlimFormField("New feed name:", txtFeedName),
            new ActionButtonContainer(saveBtn, new CloseModalButtonLink())
        );
    }
}
