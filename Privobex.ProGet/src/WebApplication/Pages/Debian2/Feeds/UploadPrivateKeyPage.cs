/*
 * Accepts a PGP secret key file and an optional passphrase for a Debian feed and stores them as
 * the feed's signing key. Rendering stops early with a link to the delete page when the feed
 * already holds a non-empty key ring, so a key can only be uploaded when none is stored. Otherwise
 * the upload handler parses the file and requires an RSA private key packet that opens with the
 * passphrase. It then hands the parsed message to the feed to store and redirects to the
 * signing-key configuration page.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian2;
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

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;

[CanonicalUrl("/debian2-feeds/upload-key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[PageTitle("Upload Feed Signing Key")]
internal sealed class UploadPrivateKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPrivateKeyPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        // A null or zero-length key ring both count as no key; only a ring of at least one byte
        // blocks the upload.
        if (feed.FeedConfig.FeedSigningKeyRing is { Length: > 0 })
        {
            this.MainContent.AhAdd(
                InfoBox.Warning(new P("This feed already has a key configured. You must delete it before uploading a new key.")),
                new ActionButtonContainer(
                    new ButtonLink(DeleteSigningKeyPage.BuildUrl(this.FeedId), "Delete Key") { Color = ButtonColor.Red, Hollow = true },
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        var ctlUploadKey = new AhFileUpload();
        // The same passphrase value is used for the packet check and is then passed to
        // SetSigningKey.
        var txtPassphrase = new AhPasswordInput { Placeholder = "no passphrase required" };

        InfoBox ctlError;

        this.MainContent.AhAdd(
            ctlError = new InfoBox(InfoBoxType.Error) { Visible = false },
            InfoBox.Info(new P("ProGet will securely store your uploaded key in its database.")),
            new SlimFormField("Secret key file:", ctlUploadKey)
            {
                HelpText = "The file must contain a 2048-4096 bit RSA signing key in either binary or ASCII armored format."
            },
            new SlimFormField("Passphrase:", txtPassphrase)
            {
                HelpText = "This must be specified if the key is encrypted."
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Upload Key", () =>
                {
                    try
                    {
                        // Any exception from loading or parsing the file, or from storing the key,
                        // is caught below and its message is shown in the error box.
                        var pgp = PgpMessage.Load(ctlUploadKey.UploadedFile);
                        // When no RSA private key packet is found, nothing is stored and an error
                        // is shown instead of redirecting.
                        if (pgp.TryGetPacket<PgpRsaPrivateKeyPacket>(out var key, txtPassphrase.PasswordValue))
                        {
                            // The feed is reloaded here because the render-time instance was
                            // disposed at the end of CreateChildControls.
                            using var innerFeed = Debian2Feed.GetDebianFeed(this.FeedId);
                            innerFeed.SetSigningKey(pgp, txtPassphrase.PasswordValue);
                        }
                        else
                        {
                            ctlError.Controls.Add(new P("Error processing the uploaded key: no RSA private key was found in the file."));
                            ctlError.Visible = true;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        ctlError.Controls.Add(new P("Error processing the uploaded key: ", ex.Message));
                        ctlError.Visible = true;
                        return;
                    }

                    // Runs only after the key was stored; every failure path above returns first.
                    this.Context.Response.Redirect(ConfigureFeedSigningKeyPage.BuildUrl(this.FeedId));
                }
            ),
            new CloseModalButtonLink())
        );
    }
}
