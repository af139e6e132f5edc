/*
 * Shows a modal where an administrator sets or changes the storage path override of one NuGet
 * feed. The feed is loaded from FeedId to fill the text box with its current override. Save trims
 * the entered text, stores it as FeedPathOverride_Text through the feed-property procedure, and
 * closes the modal. A warning box notes that changing the path does not move or copy the feed's
 * packages.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties
{
    [PageTitle("Set Feed Path")]
    [CanonicalUrl("/administration/feeds/nuget/set-path")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    internal sealed class SetFeedPathOverridePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Reports the query string FeedId to the feed-scoped authorization check for
        /// Admin_ManageFeeds.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => BuildBaseUrl<SetFeedPathOverridePage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // First() throws when the feed query returns no extended row, so an unknown FeedId
            // fails before the form is built.
            var feed = StoredProcs.Feeds_GetNuGetFeed(this.FeedId, null).Execute().NuGetFeeds_Extended.First();

            var txtFeedPath = new ValidatingTextBox
            {
                Text = feed.FeedPathOverride_Text,
                DefaultText = "use default path",
                MaxLength = 260,
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
            };
            btnSave.Click += (s, e) =>
            {
                // Only the FeedPathOverride_Text argument is named, and it is trimmed first; a
                // blank entry is stored as an empty string.
                StoredProcs.Feeds_SetNuGetFeedProperty(
                    feed.Feed_Id,
                    FeedPathOverride_Text: txtFeedPath.Text.Trim()
                ).Execute();

                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Warning,
                    new Web.Controls.SimpleHtml.P("It is not recommended to override a single feed's storage location; doing so " + 
                        "can greatly complicate administration and backup tasks. Also note that changing a feed's path will not move or copy " + 
                        "any of the packages contained within it.")
                ),
                new SlimFormField("Feed storage path:", txtFeedPath),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
