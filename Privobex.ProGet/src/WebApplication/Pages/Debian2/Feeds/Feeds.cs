/*
 * Two modal pages edit a Debian feed's stored configuration. The headers page splits the feed's
 * AdditionalHeaders into two checkboxes (NotAutomatic and ButAutomaticUpgrades, ticked only when
 * set to "yes") and a text area of "Name: Value" lines. On Save it rebuilds the dictionary from
 * both, checks each line against ValidationRegex and writes the serialized FeedConfig through
 * DB.Feeds_SetFeedProperty. The signing key page shows one of three states from TryGetPrivateKey:
 * a readable key, no key, or a key that could not be read. It then offers delete, upload or
 * generate actions to match.
 */
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.LilPgp;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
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
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;

[PageTitle("Additional Headers")]
[CanonicalUrl("/debian2-feeds/configure-headers")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed partial class ConfigureAdditionalHeadersPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }


    /// <summary>
    /// Returns the non-nullable query value through the interface's nullable member, so the page
    /// always reports its feed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureAdditionalHeadersPage>(
            Arg("FeedId", feedId)
        );
    }

    protected override void CreateChildControls()
    {
        // An unknown feed id ends the request with 404 before any control is built.
        using (var debian2Feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
        {
            var additionalHeaders = debian2Feed.FeedConfig.AdditionalHeaders ?? [];
            // Ticked only for the exact value "yes"; any other value stays in the dictionary and
            // shows up as a text line.
            var chkNotAutomatic = new AhCheckboxInput
            {
                LabelText = "Not Automatic",
                Checked = additionalHeaders.TryGetValue("NotAutomatic", out var val) && val == "yes",
            };
            var chkButAutomaticUpgrades = new AhCheckboxInput
            {
                LabelText = "But Automatic Upgrades",
                Checked = additionalHeaders.TryGetValue("ButAutomaticUpgrades", out val) && val == "yes"
            };

            // Ticked entries are removed so they are not listed again in the text area.
            if (chkNotAutomatic.Checked)
                additionalHeaders.Remove("NotAutomatic");
            if (chkButAutomaticUpgrades.Checked)
                additionalHeaders.Remove("ButAutomaticUpgrades");

            // One "Key: Value" line is built for each remaining header; validation passes only
            // when every non-blank, trimmed line matches ValidationRegex.
            var txtAdditionalHeaders = new AhTextArea
            {
                Rows = 4,
                Placeholder = "Name: Value",
                Value = string.Join('\n', additionalHeaders.Select(h => $"{h.Key}: {h.Value}")),

                ServerValidate = v => v.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(ValidationRegex().IsMatch)
            };

            this.MainContent.Add
            (
                InfoBox.Info(
                    new P("This allows you to set additional headers to be emitted in your Release/InRelease files for this feed. " +
                        "\nNote that these files may not be automatically regenerated after changing headers, and it may be necessary " +
                        "\nto make a change to the contents of the feed or restart ProGet to force an immediate update.")
                ),

                new SlimFormField("Common values:",
                    new Div(chkNotAutomatic),
                    new Div(chkButAutomaticUpgrades)
                ),

                new SlimFormField("Other values:", txtAdditionalHeaders),
                
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Rebuilt from scratch, so a header that is in neither the checkboxes nor
                        // the text is dropped on save.
                        var additionalHeaders = new Dictionary<string, string>();

                        if (chkNotAutomatic.Checked)
                            additionalHeaders.Add("NotAutomatic", "yes");

                        if (chkButAutomaticUpgrades.Checked)
                            additionalHeaders.Add("ButAutomaticUpgrades", "yes");

                        var lines = txtAdditionalHeaders.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        foreach (var line in lines)
                        {
                            var match = ValidationRegex().Match(line);
                            // A non-matching line returns without saving anything or closing the
                            // modal.
                            if (!match.Success)
                                return;

                            // Text lines are applied after the checkboxes and by indexer, so they
                            // win. With NotAutomatic ticked and a line "NotAutomatic: no", the
                            // saved value is "no"; a repeated name keeps its last value.
                            additionalHeaders[match.Groups[1].Value] = match.Groups[2].Value;
                        }

                        using var feed = Debian2Feed.GetDebianFeed(this.FeedId);

                        // An empty result is stored as null rather than as an empty dictionary.
                        feed.FeedConfig.AdditionalHeaders = additionalHeaders.Count > 0 ? additionalHeaders : null;

                        DB.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)
                        );

                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Group 1 is the name: a letter or digit, then letters, digits or -_.+/ characters. Group 2 is
    /// the value after the colon and optional whitespace, made only of non-whitespace characters
    /// and plain spaces, so tabs and line breaks fail. "Suite: stable main" gives "Suite" and
    /// "stable main"; "-X: y" fails on its first character, and "Name:" fails for lack of a value.
    /// </summary>
    [GeneratedRegex(@"\A(?<1>[A-Za-z0-9][A-Za-z0-9-_.+/]*):\s*(?<2>[\S ]+)\z", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
    private static partial Regex ValidationRegex();
}

[PageTitle("Feed Signing Key")]
[CanonicalUrl("/debian2-feeds/configure-key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureFeedSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureFeedSigningKeyPage>(
            Arg("FeedId", feedId)
        );
    }

    protected override void CreateChildControls()
    {
        using var debian2Feed = Debian2Feed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        // Three outcomes drive the page: a key, no key with an empty error, or an error message.
        // The button rules below test privkey and privKeyError again, outside this branch.
        if (debian2Feed.FeedConfig.TryGetPrivateKey(out var privkey, out _, out var privKeyError))
        {
            var pub = privkey.GetPublicKeyPacket();

            // The expiry comes from the feed config's SigningKeyExpiration rather than from the
            // key, and null is shown as "never". Fingerprint and size come from the public key
            // packet.
            this.MainContent.Add(
                InfoBox.Success(
                    new H2("Signing key available"),
                    new P($"This feed has a signing key configured. ")
                ),
                new SlimFormField("Created:", WUtil.FormatUtcDateTime(privkey.CreationTime.UtcDateTime, DateTimeFormat.Full)),
                new SlimFormField("Expires:", [(debian2Feed.FeedConfig.SigningKeyExpiration != null ? WUtil.FormatUtcDateTime(debian2Feed.FeedConfig.SigningKeyExpiration, DateTimeFormat.DateOnly) : "never"), " ", new A(SetKeyExpirationPage.BuildUrl(this.FeedId), "[change]")]),
                new SlimFormField("Fingerprint:", new Pre(Convert.ToHexString(pub.Fingerprint))),
                new SlimFormField("Key size:", pub.N.GetBitLength())
            );
        }
        else
        {
            // An empty error with no key means nothing is configured, as distinct from stored key
            // data that failed to read.
            if (string.IsNullOrEmpty(privKeyError))
            {
                this.MainContent.Add(InfoBox.Warning(
                    new H2("Feed does not have a signing key"),
                    new P("Without a signing key, you may have trouble integrating this feed with apt." +
                        "\nYou can either generate a key directly in ProGet with this page, or upload your" +
                        "\nown PGP signing key with the button below.")
                ));
            }
            else
            {
                this.MainContent.Add(InfoBox.Error(
                    new H2("Error reading signing key"),
                    new P(["ProGet was unable to read the stored signing key for this feed: ", privKeyError])
                ));
            }
        }

        // The visibility rules make the actions exclusive. Delete shows whenever a key or a read
        // error exists, and Upload and Generate only when neither does, so an unreadable key must
        // be deleted before a new one is added.
        this.MainContent.Add(
            new ActionButtonContainer(
                new ButtonLink(DeleteSigningKeyPage.BuildUrl(this.FeedId), "Delete Key")
                {
                    Color = ButtonColor.Error,
                    Hollow = true,
                    Visible = privkey != null || !string.IsNullOrEmpty(privKeyError)
                },
                new ButtonLink(UploadPrivateKeyPage.BuildUrl(this.FeedId), "Upload Key")
                {
                    Visible = privkey == null && string.IsNullOrEmpty(privKeyError)
                },
                new PostBackButtonLink("Generate Key", () =>
                {
                    using var feed = Debian2Feed.GetDebianFeed(this.FeedId);
                    feed.GenerateNewSigningKey(null);
                    // Redirecting to the same raw URL renders the page again, so it shows the new
                    // key's details in place of the generate button.
                    this.Context.Response.Redirect(this.Context.Request.RawUrl);
                })
                {
                    Visible = privkey == null && string.IsNullOrEmpty(privKeyError)
                },
            new CloseModalButtonLink()
            )
        );

    }
}
