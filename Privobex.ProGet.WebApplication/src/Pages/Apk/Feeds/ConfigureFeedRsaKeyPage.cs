/*
 * Shows a modal for one APK feed. If the feed has no RSA signing key, the modal offers to generate
 * one; once a key exists, it lets the user set the name APK uses for the key pair.
 * CreateChildControls loads the feed by the FeedId query-string value only to pick which branch to
 * render. Each postback handler loads the feed again by id, because the first instance is disposed
 * when the method returns. The Save handler writes the whole feed configuration back as serialized
 * XML and then closes the modal.
 */
#nullable enable

using System;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Virtualization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Apk.Feeds;

/// <summary>
/// Modal for generating a feed's signing key and configuring its key name.
/// </summary>
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[CanonicalUrl("/apk-feeds/configure-key")]
[PageTitle("Feed Signing Key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageRepo)]
internal sealed class ConfigureFeedRsaKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes FeedId through IScopedByFeed, which takes a nullable id; this page always has one.
    /// </summary>
    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureFeedRsaKeyPage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // A missing feed becomes a 404 rather than a null dereference further down.
        using var feed = ApkFeed.GetApkFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        // A null key and a zero-length key both count as "no key": ?.Length yields null for a null
        // key, and ?? 0 turns that into 0.
        if ((feed.FeedConfig.FeedSigningRsaKey?.Length ?? 0) == 0)
        {
            var ctlGenKey = new PostBackButtonLink("Generate Key", () =>
            {
                using var feed = ApkFeed.GetApkFeed(this.FeedId);
                // Generation runs only on the button's postback, never on render, so opening the
                // modal changes nothing.
                feed.GenerateNewRsaKey();
                CloseModalWindow();
            });

            AhControls.Add(
                MainContent,
                InfoBox.Warning(
                    new H2("Feed does not have a signing key"),
                    new P("Without a signing key, you may have trouble integrating this feed with APK."),
                    new ActionButtonContainer(
                        ctlGenKey
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else
        {
            // For a feed named "Alpine" the placeholder reads "alpine@proget". The input starts
            // with the stored name, which may be null.
            var txtKeyName = new AhTextInput
            {
                MaxLength = 99,
                Placeholder = feed.FeedName.ToLowerInvariant() + "@proget",
                Value = feed.FeedConfig.FeedSigningRsaKeyName
            };

            AhControls.Add(
                MainContent,
                InfoBox.Success(
                    new H2("Signing key available"),
                    new P("This feed has a signing key configured. You can download it from ", new A(feed.PublicKeyUrl, feed.PublicKeyUrl), ".")
                ),
                new SlimFormField("Key name:", txtKeyName) { HelpText = "APK identifies your public/private key pair by this name." },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        using var feed = ApkFeed.GetApkFeed(this.FeedId);
                        // Blank input is stored as null rather than as an empty string. For
                        // example, "  " trims to "", and NullIf turns that into null.
                        feed.FeedConfig.FeedSigningRsaKeyName = txtKeyName.Value.Trim().NullIf(string.Empty);
                        // Persists the entire FeedConfig object, not just the key name, into the
                        // feed's configuration property.
                        DB.Feeds_SetFeedProperty(this.FeedId, FeedConfigurationInternal: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
