/*
 * Renames one feed after checking the new name on the server. The input's validator trims the
 * name, then rejects it if it contains characters that need URL escaping or if it matches any
 * feed's name ignoring case. The Rename button writes the trimmed value and closes the modal. A
 * warning box links to EditAlternateNamesPage so the old name can stay reachable.
 */
using System;
using System.Linq;
using Privobex.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Rename Feed")]
    [CanonicalUrl("/administration/feeds/rename-feed")]
    [ModalPage(MinimumHeight = 250, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    internal sealed class RenameFeedPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<RenameFeedPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            var feed = DB.Feeds_GetFeed(this.FeedId);

            // Required and MaxLength act on the input itself, while validation and storage both
            // use the trimmed value.
            var txtFeedName = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = value =>
                {
                    var v = value.Trim();
                    if (Uri.EscapeDataString(v) != v)
                        return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");

                    // Feeds are queried again on each validation, and every one of them is
                    // compared, including this feed. So submitting the current name in another
                    // casing, such as "Main" for a feed named "main", is rejected.
                    if (DB.Feeds_GetFeeds(true).Any(f => string.Equals(f.Feed_Name, v, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");

                    return default;
                }
            };
            var btnRename = new PostBackButtonLink(
                "Rename Feed",
                () =>
                {
                    // The handler runs no checks of its own; it depends on the input's
                    // ServerValidate having passed.
                    DB.Feeds_SetFeedProperty(
                        Feed_Id: this.FeedId,
                        Feed_Name: txtFeedName.Value.Trim()
                    );
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Renaming a feed will change its endpoint URL. Considering ",
                        new A(EditAlternateNamesPage.BuildUrl(this.FeedId), "setting alternate names")
                    ),
                    " to allow the feed to be accessed by its old name."
                ),
                new SlimFormField("Feed name:", feed.Feed_Name),
                new SlimFormField("New feed name:", txtFeedName),
                new ActionButtonContainer(
                    btnRename,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
