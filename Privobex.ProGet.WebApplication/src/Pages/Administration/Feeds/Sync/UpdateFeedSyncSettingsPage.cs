/*
 * Edits the MyGet sync settings of an existing feed. It loads the feed and any saved settings and
 * prefills the form from them. With no saved row it falls back to a 5-minute frequency, sync
 * enabled, and the feed's own name as a hint. Save writes every field in one call and closes the
 * modal.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Sync
{
    [ModalPage(Width = 640, Height = 480)]
    [CanonicalUrl("/administration/feeds/sync-settings")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class UpdateFeedSyncSettingsPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<UpdateFeedSyncSettingsPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            var feed = Data.DB.Feeds_GetFeed(this.FeedId, null);
            var settings = Data.DB.Feeds_GetSyncSettings(this.FeedId);
            // The title uses feed.Feed_Name, so the feed row must exist for the page to render.
            this.Title = feed.Feed_Name + " Feed Sync Settings";

            // DefaultText shows the local feed name only as a hint; the text stays empty unless
            // saved settings fill it.
            var txtRemoteFeedName = new ValidatingTextBox { MaxLength = 250, DefaultText = feed.Feed_Name };
            var txtRemoteFeedAPIKey = new ValidatingTextBox { MaxLength = 200, Required = true };
            // This box is filled from saved settings below; left blank, the URL is stored as null.
            var txtRemoteFeedUrl = new ValidatingTextBox { MaxLength = 500, DefaultText = "infer from feed name" };
            // Integer validation is what int.Parse on save relies on; the default text is "5".
            var txtSyncFrequency = new ValidatingTextBox { Required = true, Type = System.Web.UI.WebControls.ValidationDataType.Integer, Text = "5", Width = 100 };
            var chkActive = new SimpleCheckBox { Checked = true, Text = "Enabled" };

            // With no saved settings the control defaults above stay in place, and saving creates
            // them from those values.
            if (settings != null)
            {
                txtRemoteFeedName.Text = settings.RemoteFeed_Name;
                txtRemoteFeedUrl.Text = settings.Sync_Url;
                // The API key is stored as UTF-8 bytes and decoded here; save encodes it back the
                // same way.
                txtRemoteFeedAPIKey.Text = PrivobexLib.UTF8Encoding.GetString(settings.RemoteFeed_APIKey_Bytes);
                txtSyncFrequency.Text = settings.Sync_Frequency_Minutes.ToString();
                // Only YNIndicator.Yes checks the box; any other stored value leaves it unchecked.
                chkActive.Checked = settings.Active_Indicator == YNIndicator.Yes;
            }

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // The URL and remote name both pass through AH.NullIf with string.Empty before
                    // saving.
                    Data.DB.Feeds_UpdateSyncSettings(
                        this.FeedId,
                        AH.NullIf(txtRemoteFeedUrl.Text, string.Empty),
                        AH.NullIf(txtRemoteFeedName.Text, string.Empty),
                        PrivobexLib.UTF8Encoding.GetBytes(txtRemoteFeedAPIKey.Text),
                        int.Parse(txtSyncFrequency.Text),
						chkActive.Checked
                    );
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("MyGet feed name:", txtRemoteFeedName),
                new SlimFormField("MyGet feed sync URL:", txtRemoteFeedUrl),
                new SlimFormField("MyGet API key:", txtRemoteFeedAPIKey),
                new SlimFormField("Sync frequency:", txtSyncFrequency, " minutes"),
                new SlimFormField("Options:", chkActive),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
