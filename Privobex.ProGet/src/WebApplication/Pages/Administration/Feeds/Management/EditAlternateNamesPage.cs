/*
 * Lets an administrator edit the alternate names of one feed in a modal page, with the feed chosen
 * by the FeedId query argument. CreateChildControls loads every feed's alternate names once and
 * fills a text area with this feed's names, one per line. It also builds a save button whose
 * postback handler cleans the typed names and checks them against the other feeds' names and
 * against URL escaping. Only when both checks pass does it store the names and close the modal. A
 * failed check shows one of two hidden warning boxes and keeps the modal open.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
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

[PageTitle("Edit Feed Alternate Names")]
[CanonicalUrl("/administration/feeds/edit-alternate-names")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class EditAlternateNamesPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<EditAlternateNamesPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var allNames = DB.Feeds_GetAlternateNames();
        var feeds = DB.Feeds_GetFeeds(IncludeInactive_Indicator: true);
        // First throws if no feed with this id is in the list, which is requested with inactive
        // feeds included.
        var feed = feeds.First(f => f.Feed_Id == this.FeedId);

        var txtAltNames = new AhTextArea
        {
            Rows = 5,
            Value = string.Join(Environment.NewLine, allNames.Where(f => f.Feed_Id == this.FeedId).Select(n => n.Alternate_Feed_Name))
        };

        var ctlDuplicateNameErrorBox = new InfoBox(InfoBoxType.Warning, "Another feed already uses one or more of the specified alternate names. Alternate feed names must be unique.")
        {
            Visible = false
        };

        var ctlBadNamesErrorBox = new InfoBox(InfoBoxType.Warning, "The names must not include characters that must be escaped in a URL.")
        {
            Visible = false
        };

        var saveBtn = new PostBackButtonLink("Set Names", () =>
        {
            // Splitting on '\n' and then trimming also removes the '\r' left by Windows line
            // breaks, so "a\r\n b \r\n\r\na" becomes ["a", "b"], with blanks and repeats dropped.
            var names = txtAltNames.Value.Split('\n').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            // Names this feed already holds are skipped, so saving an unchanged list passes; the
            // match against other feeds ignores case.
            if (allNames.Any(n => n.Feed_Id != this.FeedId && names.Contains(n.Alternate_Feed_Name, StringComparer.OrdinalIgnoreCase)))
            {
                ctlDuplicateNameErrorBox.Visible = true;
                return;
            }

            if (names.Any(v => Uri.EscapeDataString(v) != v))
            {
                ctlBadNamesErrorBox.Visible = true;
                return;
            }

            DB.Feeds_SetAlternateNames(this.FeedId, string.Join(",", names));

            base.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, new P("Alternate feed names provide multiple endpoint URLs for a feed, and are useful when renaming feeds to keep backwards compatibility with old names.")),
            ctlDuplicateNameErrorBox,
            ctlBadNamesErrorBox,
            new SlimFormField("Feed name:", feed.Feed_Name),
            new SlimFormField("Alternate names:", txtAltNames),
            new ActionButtonContainer(saveBtn, new CloseModalButtonLink())
        );
    }
}
