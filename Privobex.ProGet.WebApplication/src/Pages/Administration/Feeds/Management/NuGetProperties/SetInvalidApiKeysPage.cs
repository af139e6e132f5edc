/*
 * Shows a modal that decides whether a NuGet feed rejects requests carrying an invalid API key or
 * ignores the key when the request is already authenticated, and stores the choice in the feed's
 * configuration XML. The two dropdown options carry the strings "false" and "true" and are
 * preselected from the current IgnoreInvalidApiKeys value. Save turns the chosen string back into
 * a bool, writes the whole configuration and invalidates the feed cache before closing.
 */
#nullable enable
using System;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Change Invalid API Keys")]
[ModalPage]
[CanonicalUrl("/administration/feeds/nuget/set-invalid-api-keys")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetInvalidApiKeysPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetInvalidApiKeysPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        // A missing feed closes the modal without building the form.
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nconfig = feed.FeedConfig;

        var select = new Select();
        // The third Option argument marks the entry as selected; exactly one of the two conditions
        // is true, so the current setting is always preselected.
        select.Items.Add(new Option("Reject Requests with invalid API keys", "false", !nconfig.IgnoreInvalidApiKeys));
        select.Items.Add(new Option("Ignore invalid API keys if already authenticated", "true", nconfig.IgnoreInvalidApiKeys));

        var btnSet = new PostBackButtonLink("Save", () =>
        {
            // Only a case-insensitive "true" sets the flag; "false" or any other value clears it.
            // Example: "True" gives true, "false" gives false.
            nconfig.IgnoreInvalidApiKeys = select.SelectedValue.Equals("true", StringComparison.InvariantCultureIgnoreCase) ;
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(nconfig));

            // Runs after the new XML has been written, so the cache is cleared only once the
            // database holds the new value.
            FeedCache.Invalidate();
            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            InfoBox.Info(
                new P(
                    "Some NuGet clients, such as the PowerShellGet client, requires an API key to be used even if the ",
                    "request is already authenticated with a name/password or Integrated Windows Authentication. ",
                    "This setting allows you to enter anything you'd like for the API key, and ProGet will simply ignore an invalid key. "
                )
            ),
            new SlimFormField("Invalid API Keys:", select),
            new ActionButtonContainer(
                btnSet,
                new CloseModalButtonLink()
            )
        );
    }
}
