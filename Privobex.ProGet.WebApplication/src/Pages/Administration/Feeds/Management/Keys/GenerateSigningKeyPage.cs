/*
 * Modal form that generates a PGP signing key from a bit length, a description and an optional
 * expiration date, and appends the key to a feed's key list. The postback handler first generates
 * the key, and any exception is shown in the hidden message box, leaving the page open. Only after
 * generation succeeds does it load the feed, add the key and redirect to the key management page
 * for the same feed.
 */
using System;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Keys;

[CanonicalUrl("/administration/feeds/keys/generate")]
[ModalPage(MinimumHeight = 500)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[PageTitle("Generate Signing Key")]
internal sealed class GenerateSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<GenerateSigningKeyPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var message = new InfoBox { Visible = false };
        // The bit length defaults to 4096 and is a required integer input. The handler parses it
        // inside the try block, so a parse failure is reported in the message box like any other
        // generation error.
        var txtBits = new AhTextInput { Value = "4096", Type = ValidationType.Integer, Required = true };
        var txtComment = new AhTextInput { Placeholder = "name <email@address> [comment]", Required = true };
        var txtExpirationDate = new AhDateInput { Placeholder = "never expires" };

        this.MainContent.AddRange(
            message,
            new SlimFormField("Key length (bits):", txtBits),
            new SlimFormField("Description:", txtComment),
            new SlimFormField("Expiration date:", txtExpirationDate),
            new Element("br"),
            new ActionButtonContainer(
                new PostBackButtonLink("Generate Key", () =>
                {
                    PgpKey key;
                    try
                    {
                        key = PgpKey.Generate(int.Parse(txtBits.Value), txtComment.Value, txtExpirationDate.Value);
                    }
                    catch (Exception ex)
                    {
                        message.BoxType = InfoBoxType.Error;
                        message.InnerText = "An error occurred while generating the key: " + ex.Message;
                        message.Visible = true;
                        return;
                    }

                    // The feed is loaded only once key generation has succeeded, and it is
                    // disposed when the handler returns.
                    using var feed = Feed.GetFeed(this.FeedId);

                    // A feed that does not implement ISigningFeed ends the handler here, with no
                    // key saved and no redirect.
                    if (feed is not ISigningFeed signingFeed)
                        return;

                    // Keys is read, extended and passed back to SetKeys, so the stored list
                    // becomes the existing keys plus the new one.
                    var keys = signingFeed.Keys;
                    keys.Add(key);
                    signingFeed.SetKeys(keys);

                    this.Context.Response.Redirect(ManageKeysPage.BuildUrl(this.FeedId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
