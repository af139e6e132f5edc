/*
 * Creates a new feed that syncs with MyGet. Free-license installs get only a warning and a close
 * button. Otherwise the form collects a feed name, package type, MyGet feed name or sync URL, and
 * API key. Save creates the feed, then stores its sync settings with a 5-minute frequency and sync
 * enabled, and closes the modal with the new feed's management page URL.
 */
using System;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Sync
{
    [PageTitle("Create MyGet Sync Feed")]
    [ModalPage(Width = 640, Height = 480)]
    [CanonicalUrl("/administration/feeds/create-sync-feed")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class CreateMyGetSyncFeedPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateMyGetSyncFeedPage>();
        }

        protected override void CreateChildControls()
        {
            // Returning early means a Free license never builds the form or its save handler.
            if (LicensingInformation.Current.LicenseKey.LicenseType == ProGetLicenseType.Free)
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P("ProGet Free does not support Feed Sync."),
                        new P(
                            "Please visit ",
                            new A("http://vendor.example/proget?utm_source=proget&utm_medium=link&utm_campaign=proget4", "vendor.example/proget"),
                            " to upgrade."
                        ),
                        new P()),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );

                return;
            }

            var txtFeedName = new ValidatingTextBox { MaxLength = 50, Required = true };
            var ddlFeedType = new DropDownList()
            {
                Items =
                {
                    new ListItem("NuGet", FeedTypes.NuGet),
                    new ListItem("Chocolatey", FeedTypes.Chocolatey),
                    new ListItem("PowerShell", FeedTypes.PowerShell),
                }
            };
            // Accepts either a MyGet feed name or a full sync URL; the save handler tells them
            // apart by prefix.
            var txtMyGetFeedName = new ValidatingTextBox() { DefaultText = "same as ProGet feed" };
            var txtMyGetAPIKey = new ValidatingTextBox() { Required = true };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    using (var context = new Context())
                    {
                        // The feed is created with a serialized default NuGetFeedConfig, whichever
                        // package type was picked, and .Value takes the new feed's id for the
                        // calls that follow.
                        var feedId = context.Feeds_CreateFeed(txtFeedName.Text, ddlFeedType.SelectedValue, Persistence.SerializeToPersistedObjectXml(new NuGetFeedConfig())).Value;

                        var isUrl = txtMyGetFeedName.Text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || txtMyGetFeedName.Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                        // A URL goes in the URL slot with a null name; a name goes in the name
                        // slot via AH.NullIf with string.Empty. The frequency of 5 and the true
                        // active flag match the form defaults in UpdateFeedSyncSettingsPage.
                        context.Feeds_UpdateSyncSettings(
                            feedId,
                            isUrl ? txtMyGetFeedName.Text : null,
                            AH.NullIf(isUrl ? null : txtMyGetFeedName.Text, string.Empty),
                            PrivobexLib.UTF8Encoding.GetBytes(txtMyGetAPIKey.Text),
                            5,
                            true
                        );

                        // Closes the modal, passing the ManageFeedPage URL built from the new
                        // feed's id.
                        this.CloseModalWindow(Management.ManageFeedPage.BuildUrl(feedId));
                    }
                }
            );

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P(
                        "Please read our ",
                        new A("knowledge base article") {Href = "http://vendor.example/support/kb/1098?utm_source=proget&utm_medium=link&utm_campaign=proget4", Target="_blank"},
                        " for information about how to get started, and how we have partnered with MyGet to bring cloud synchronization to ProGet."
                    )
                ),
                new SlimFormField("Feed name:", txtFeedName),
                new SlimFormField("Package type:", ddlFeedType),
                new SlimFormField("MyGet feed name/sync URL:", txtMyGetFeedName),
                new SlimFormField("MyGet feed API key:", txtMyGetAPIKey),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
