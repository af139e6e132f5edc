/*
 * Shows whether a Debian feed's stored secret-key bytes hold an RSA private key, and offers a link
 * to replace the key. The feed id comes from the query string and is passed on to the key
 * generation page, which redirects back here after saving so the status is checked again.
 */
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian;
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

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds;

[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[CanonicalUrl("/debian-feeds/configure")]
[PageTitle("Debian Feed Configuration")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_Manage)]
internal sealed class ConfigureDebianRepositoryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// The explicit interface member exposes the query-string id as this page's feed scope.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureDebianRepositoryPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when the method returns, after the status box has been chosen.
        using var feed = DebianFeed.GetDebianFeed(this.FeedId);

        // The stored bytes are parsed as a PGP message. Only an RSA private-key packet counts as a
        // signing key, and the packet itself is discarded.
        var privateKey = new PgpMessage(feed.DebianFeedConfig.SecretKeys);
        if (privateKey.TryGetPacket<PgpRsaPrivateKeyPacket>(out _))
        {
            this.MainContent.Add(
                InfoBox.Success(
                    new P("This feed has a signing key.")
                )
            );
        }
        else
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("This feed does not have a signing key.")
                )
            );
        }
        // The generate link and close button appear whether or not a key was found.
        this.MainContent.Add(
            new ActionButtonContainer(
                new ButtonLink(GenerateDebianSigningKeyPage.BuildUrl(this.FeedId), "Generate New Signing Key"),
                new CloseModalButtonLink()
            )
        );
    }
}
