/*
 * Shows a modal that sets the legacy API key kept in a NuGet feed's configuration. The text box
 * starts from the current key. Save re-reads the configuration inside a transaction, replaces only
 * the key, and writes the whole configuration back as persisted XML. LegacyFeaturesPage lists a
 * feed as using a legacy key whenever the stored key is non-empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties
{
    [PageTitle("Set NuGet API Key")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [CanonicalUrl("/administration/feeds/nuget/set-api-key")]
    internal sealed class SetAPIKeyPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetAPIKeyPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // FromTable may give null here, so the initial text uses ?. and falls back to the
            // box's default text.
            var config = NuGetFeedConfig.FromTable(DB.Feeds_GetFeed(FeedId, null));

            var txtAPIKey = new ValidatingTextBox
            {
                Text = config?.LegacyAPIKey,
                DefaultText = "not required",
                MaxLength = 100
            };

            // The handler writes the configuration and then closes the modal without refreshing
            // the parent page.
            var saveButton = new PostBackButtonLink(
                "Save",
                () =>
                {
                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();
                        // The configuration is read again inside the transaction, rather than
                        // reusing the copy loaded for display, so the write starts from the stored
                        // state. If none exists, a new one is created.
                        var c = NuGetFeedConfig.FromTable(db.Feeds_GetFeed(this.FeedId, null)) ?? new NuGetFeedConfig();
                        // Trimming turns a blank entry into an empty string, which counts as no
                        // key on the deprecated-features page.
                        c.LegacyAPIKey = txtAPIKey.Text.Trim();
                        // Unlike the replication page, this call passes the serialized
                        // configuration in the second-to-last argument and null in the last one.
                        db.Feeds_SetFeedProperty(this.FeedId, null, null, null, null, null, null, null, null, null, null, Persistence.SerializeToPersistedObjectXml(c), null);
                        db.CommitTransaction();
                    }
                    this.CloseModalWindow(refreshParent: false);
                }
            );

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new P("When a NuGet API key is set for a feed, that key will always be required to push packages, in addition to any other configured privileges. If an API key is not set and Windows authentication is not used, then users may authenticate using a special API key in the format [username]:[password].")),
                new SlimFormField("Feed API key:", txtAPIKey),
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }
    }
}
