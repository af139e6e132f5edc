/*
 * Shows the state of an OpenVsx feed's signing key and the one action that fits that state, delete
 * or generate. Reading the key may throw, so the page sorts the feed into three states:
 * unreadable, present or missing. Each state has its own message box. Delete links to the separate
 * delete page. Generate runs here as a postback and then reloads this same URL so the new state is
 * shown.
 */
using Privobex.ExecutionEngine;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.OpenVsx.Feeds;

[PageTitle("Feed Signing Key")]
[CanonicalUrl("/openvsx-feeds/configure-key")]
[ModalPage(MinimumWidth = 800, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
internal sealed class ConfigureFeedSigningKeyPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureFeedSigningKeyPage>(SimplePageBase.Arg(nameof(FeedId), feedId));
    protected override void CreateChildControls()
    {
        // If the feed id names a feed that is not an OpenVsxFeed, the cast throws.
        using (var feed = (OpenVsxFeed)Feed.GetFeed(this.FeedId))
        {
            long keyLength;
            bool keyUnreadable = false;
            try
            {
                // A null key counts as length zero, the same as an empty key. Any exception while
                // reading it marks the key as unreadable.
                keyLength = feed.FeedConfig.FeedSigningKey?.Length ?? 0;
            }
            catch
            {
                keyLength = 0;
                keyUnreadable = true;
            }

            if (keyUnreadable)
            {
                this.MainContent.Add(
                    InfoBox.Warning(new H2("Signing key cannot be read"), new P("The stored signing key for this feed could not be read. Delete it and generate a new one."))
                );
            }
            else if (keyLength > 0)
            {
                this.MainContent.Add(
                    InfoBox.Success(new H2("Signing key available"), new P("This feed has a signing key configured. "))
                );
            }
            else
            {
                this.MainContent.Add(
                    InfoBox.Warning(new H2("Feed does not have a signing key"), new P("Without a signing key, you may have trouble installing extensions in certain tools."))
                );
            }
            this.MainContent.Add(
                new ActionButtonContainer(
                    new ButtonLink($"{DeleteSigningKeyPage.BuildUrl(this.FeedId)}", "Delete Key") { Color = ButtonColor.Red, Hollow = true, Visible = keyUnreadable || keyLength > 0 },
                    new PostBackButtonLink("Generate Key", () =>
                      {
                          using (var feed = (OpenVsxFeed)Feed.GetFeed(this.FeedId))
                          {
                              feed.GenerateNewSigningKey();

                              // Redirecting to the raw request URL rebuilds the page from the
                              // start, so the success box and the Delete button then appear.
                              this.Context.Response.Redirect(this.Context.Request.RawUrl);
                          }
                      })
                    { Visible = !keyUnreadable && keyLength == 0 },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
