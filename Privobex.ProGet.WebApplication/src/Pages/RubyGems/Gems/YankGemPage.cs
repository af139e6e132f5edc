/*
 * Shows a modal that asks to yank or unyank one gem version and platform in a RubyGems feed, all
 * taken from the query string. The save button parses the version and calls the feed's yank or
 * unyank method depending on the Yank flag. It disposes the feed, then closes the modal.
 */
using System.Web;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

[CanonicalUrl("/gems/yank")]
[ModalPage(Width = 500, Height = 250)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class YankGemPage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? Name { get; set; }
    [QueryStringArgument]
    public string? Version { get; set; }
    [QueryStringArgument]
    public string? Platform { get; set; }
    [QueryStringArgument]
    public bool Yank { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Query-string keys come from nameof, so renaming a property also renames its key.
    /// </summary>
    public static string BuildUrl(int feedId, string name, string version, string platform, bool yank)
    {
        return HttpArgumentProvider.BuildUrl<YankGemPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(Name), name),
            Arg(nameof(Version), version),
            Arg(nameof(Platform), platform),
            Arg(nameof(Yank), yank)
        );
    }

    protected override void CreateChildControls()
    {
        var action = this.Yank ? "Yank" : "Unyank";

        // string.Join leaves an empty segment for a null Name or Version, so the title still
        // builds.
        this.Title = string.Join(" ", action, this.Name, this.Version);

        var saveButton = new PostBackButtonLink
        {
            InnerText = action + " Gem",
            ClickAsync = async () => {
                // The feed is disposed before the modal closes, whichever branch runs.
                using (var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId))
                {
                    if (this.Yank)
                    {
                        // The null-forgiving operators rely on the query string supplying Name and
                        // Version. A malformed version makes Parse throw before the feed method is
                        // called.
                        await feed.YankGemAsync(this.Name!, RubyGemVersion.Parse(this.Version!), this.Platform);
                    }
                    else
                    {
                        await feed.UnyankGemAsync(this.Name!, RubyGemVersion.Parse(this.Version!), this.Platform);
                    }
                }
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P(
                    new LiteralHtml(
                        $"Are you sure you want to {action.ToLower()} <b>{HttpUtility.HtmlEncode(this.Name)} {HttpUtility.HtmlEncode(this.Version)}</b>? <br /><br />"
                        + (this.Yank
							// ReSharper disable once LocalizableElement
							? "You will need to know the URL of the gem directly in order to undo this operation."
                        : string.Empty)
                    )
                )
            ),

            new Layout.ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
