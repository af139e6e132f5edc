/*
 * Edits whether a NuGet feed rejects or ignores invalid API keys on requests that are already
 * authenticated. The setting is a boolean on the feed config, shown as a two-option select whose
 * values are the strings "true" and "false". Save maps the selection back to the boolean,
 * serializes and stores the whole config, invalidates the feed cache and closes the modal.
 */
using Privobex.ProGet.Data;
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
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/set-invalid-api-keys")]
internal sealed class SetInvalidApiKeysPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetInvalidApiKeysPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nugetConfig = feed.FeedConfig!;

        var select = new Select();
        // The boolean argument is true for exactly one of the two options and follows the stored
        // setting: with IgnoreInvalidApiKeys false, the Reject option receives true.
        select.Items.Add(new Option("Reject Requests with invalid API keys", "false", !nugetConfig.IgnoreInvalidApiKeys));
        select.Items.Add(new Option("Ignore invalid API keys if already authenticated", "true", nugetConfig.IgnoreInvalidApiKeys));

        var actionButton = new PostBackButtonLink("Save", () =>
        {
            // Case is ignored, so "True" and "true" both turn on ignoring; any other value,
            // including "false", turns it off.
            nugetConfig.IgnoreInvalidApiKeys = select.SelectedValue.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            var persistedConfig = Persistence.SerializeToPersistedObjectXml(nugetConfig);
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: persistedConfig);
            // Runs after the database write, so anything reloaded through the cache afterwards
            // reflects the value just stored.
            FeedCache.Invalidate();
            CloseModalWindow();
        });

        this.MainContent.Add(
            InfoBox.Info(
                new P("Some NuGet clients, such as the PowerShellGet client, requires an API key to be used even if the ",
                "request is already authenticated with a name/password or Integrated Windows Authentication. ",
                "This setting allows you to enter anything you'd like for the API key, and ProGet will simply ignore an invalid key. ")
            ),
            new SlimFormField("Invalid API Keys:", select),
            new ActionButtonContainer(actionButton, new CloseModalButtonLink())
        );
    }
}
