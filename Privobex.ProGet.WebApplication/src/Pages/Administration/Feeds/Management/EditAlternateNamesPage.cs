/*
 * Edits the extra names under which one feed can also be reached. The page loads every alternate
 * name and every feed once, then shows this feed's names one per line. On Set Names, the handler
 * checks the edited lines against the loaded names. If they pass, it saves them as a single
 * comma-joined string and closes the modal; if not, it shows an error box and leaves the modal
 * open.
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
    [PageTitle("Edit Feed Alternate Names")]
    [CanonicalUrl("/administration/feeds/edit-alternate-names")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    internal sealed class EditAlternateNamesPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<EditAlternateNamesPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            var allNames = DB.Feeds_GetAlternateNames();
            var allFeeds = DB.Feeds_GetFeeds(true);

            // First throws if no loaded feed has this id. names is a deferred query over the list
            // already in memory, so it makes no further database call.
            var feed = allFeeds.First(f => f.Feed_Id == this.FeedId);
            var names = allNames.Where(f => f.Feed_Id == this.FeedId);

            var txtAltNames = new AhTextArea
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, names.Select(n => n.Alternate_Feed_Name))
            };

            // Both boxes start hidden, and the Set Names handler reveals one when its check fails.
            var duplicateNameErrorBox = new InfoBox(InfoBoxType.Error, "Another feed already uses one or more of the specified alternate names. Alternate feed names must be unique.") { Visible = false };
            var badNameErrorBox = new InfoBox(InfoBoxType.Error, "The names must not include characters that must be escaped in a URL.") { Visible = false };
            var btnSetAltNames = new PostBackButtonLink("Set Names", () =>
            {
                // The text is split on '\n' and each piece trimmed, which also drops the '\r' of a
                // Windows newline; blank lines are removed and exact duplicates collapsed.
                // Example: "old\r\nOld\r\n\r\n" yields ["old", "Old"], because Distinct here
                // compares case-sensitively.
                var newNames = txtAltNames.Value.Split('\n').Select(s => s.Trim()).Where(s => !String.IsNullOrEmpty(s)).Distinct().ToList();
                // The clash check skips this feed's own rows and compares, ignoring case, only
                // against other feeds' alternate names, not their primary names. A name also fails
                // when EscapeDataString would change it, e.g. "my feed" becomes "my%20feed".
                if (allNames.Any(n => n.Feed_Id != this.FeedId && newNames.Contains(n.Alternate_Feed_Name, StringComparer.OrdinalIgnoreCase)))
                    duplicateNameErrorBox.Visible = true;
                else if (newNames.Any(v => Uri.EscapeDataString(v) != v))
                    badNameErrorBox.Visible = true;
                else
                {
                    // An empty list is stored as an empty string.
                    DB.Feeds_SetAlternateNames(this.FeedId, string.Join(",", newNames));
                    this.CloseModalWindow(false);
                }
            });

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("Alternate feed names provide multiple endpoint URLs for a feed, and are useful when renaming feeds to keep backwards compatibility with old names.")
                ),
                duplicateNameErrorBox,
                badNameErrorBox,
                new SlimFormField("Feed name:", feed.Feed_Name),
                new SlimFormField("Alternate names:", txtAltNames),
                new ActionButtonContainer(
                    btnSetAltNames,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
