/*
 * Renders a modal page for an APK feed's signing key, loading the feed named by the FeedId query
 * argument and answering 404 when it cannot be found. If the feed config has no signing key, the
 * page shows a warning with a button that generates one. Otherwise it shows the public key
 * download link and a field for editing the key name. Each postback handler reopens the feed
 * instead of reusing the one loaded here, because that one is disposed when CreateChildControls
 * ends. Each handler then closes the modal and refreshes the parent page.
 */
using System;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Apk.Feeds
{
    [CanonicalUrl("/apk-feeds/configure-key"), ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed), PageTitle("Feed Signing Key")]
    internal sealed class ConfigureFeedRsaKeyPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Exposes the required int FeedId as the nullable value that IScopedByFeed expects.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureFeedRsaKeyPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            using var feed = ApkFeed.GetApkFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
            // The null-conditional Length with ?? 0 treats both a null key and a zero-length key
            // as missing.
            if ((feed.FeedConfig.FeedSigningRsaKey?.Length ?? 0) == 0)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Feed does not have a signing key"),
                        new P("Without a signing key, you may have trouble integrating this feed with APK."),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Generate Key", () =>
                            {
                                // A fresh feed instance, because the outer one's using scope has
                                // already ended when the button is clicked.
                                using var feed = ApkFeed.GetApkFeed(this.FeedId);
                                feed.GenerateNewRsaKey(null);

                                // refreshParent makes the page that opened the modal reload, so it
                                // reflects the newly generated key.
                                this.CloseModalWindow(refreshParent: true);
                            })
                        )
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                // The placeholder is built from the lowercased feed name, so a feed named "Alpine"
                // suggests "alpine@proget". The current key name fills the field, and input is
                // capped at 99 characters.
                var txtKeyName = new AhTextInput
                {
                    MaxLength = 99,
                    Placeholder = feed.FeedName.ToLowerInvariant() + "@proget",
                    Value = feed.FeedConfig.FeedSigningRsaKeyName
                };

                this.MainContent.Add(
                    InfoBox.Success(
                        new H2("Signing key available"),
                        new P("This feed has a signing key configured. You can download it from ", new A(feed.PublicKeyUrl, feed.PublicKeyUrl), ".")
                    ),
                    new SlimFormField("Key name:", txtKeyName)
                    {
                        HelpText = "APK identifies your public/private key pair by this name."
                    },
                    new ActionButtonContainer(
                        new PostBackButtonLink("Save", () =>
                        {
                            using var feed = ApkFeed.GetApkFeed(this.FeedId);
                            // Trimming and then NullIf turn blank input into null, so "  " becomes
                            // "" and then null, which clears the stored name instead of saving
                            // whitespace.
                            feed.FeedConfig.FeedSigningRsaKeyName = txtKeyName.Value.Trim().NullIf(string.Empty);

                            // The whole feed config, with its changed key name, is serialized to
                            // persisted-object XML and written back as one value.
                            Data.DB.Feeds_SetFeedProperty(
                                feedId: this.FeedId,
                                feedConfig: feed.FeedConfig.SerializeToPersistedObjectXml()
                            );

                            this.CloseModalWindow(refreshParent: true);
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
