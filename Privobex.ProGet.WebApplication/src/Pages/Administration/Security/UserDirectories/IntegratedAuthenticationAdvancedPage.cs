/*
 * Shows a modal page for choosing which feeds skip Windows Integrated Authentication. When the
 * integrated web server is off (IIS), the page shows only a warning and offers no form. Otherwise
 * a tag box lists every feed name, with the feeds already in the stored bypass list preselected.
 * Saving turns the chosen names back into feed ids, stores them in the config and closes the
 * modal.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;

[PageTitle("Advanced Integrated Authentication Settings")]
[Privobex.Web.PageFree.ModalPage(Height = 450), Privobex.Web.PageFree.CanonicalUrl("/administration/security/integrated-authentication/advanced"), Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageUserDirectories)]
internal sealed class IntegratedAuthenticationAdvancedPage : ProGetSimplePage
{
    /// <summary>
    /// The URL is built from the page type, so other pages can link here without repeating the
    /// canonical path.
    /// </summary>
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<IntegratedAuthenticationAdvancedPage>();

    protected sealed override void CreateChildControls()
    {
        // Under IIS the bypass list cannot be edited here, because this branch adds no form and no
        // save action.
        if (!SharedConfig.WebServerEnabled)
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("Advanced Settings Not Supported on IIS"),
                    new P
                    {
                        Text = "ProGet is currently running on IIS, which means that configuration options are limited. However, if you were using the Integrated Web Server, you could enable/disable integrated authentication at a feed-level."
                    },
                    new P("Instead, we recommend creating a second site in IIS without integrated authentication enabled.")
                )
            );
        }
        else
        {
            // Turns the stored feed ids into names for the tag box. Ids whose feed no longer
            // resolves give null and are dropped, so a stored [3, 7] with feed 7 deleted
            // preselects only feed 3's name. OfType<string> narrows the type to non-null strings.
            var tags = ProGetConfig.Web.IntegratedAuthenticationBypass.Select(id => FeedCache.GetFeed(id)?.Feed_Name).Where(n => n != null).OfType<string>();
            // Every current feed name is offered as a choice, and the tags from the bypass list
            // start selected.
            var ttbFeed = new TagTextBox2(FeedCache.GetFeeds().Select(f => f.Feed_Name), tags);

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info, new P
                {
                    Text = "When Windows Integrated Authentication is enabled, ProGet will require that NuGet, Universal Package, and Asset Directory API requests are pre-authenticated using a specialized protocol and an Active Directory account. This is automatically handled by NuGet client, the UPack client, and you can enable this in your PowerShell scripts with the -UseDefaultCredentials option on Invoke-WebRequest."
                },
                new P
                {
                    Text = "However, you may prefer to use API-key based authentication for certain feeds instead. This page allows you to bypass integrated authentication on selected feeds and asset directories."
                },
                new P(new InfoBlock(new I("Note: you can disable integrated authentication on any URL by specifying bypassIntegrated=true as a querystring parameter"))
                {
                    BlockType = InfoBlockType.Question,
                    Solid = false
                })
                {
                    Class = "note"
                }
                ),
                new SlimFormField("Disable On:", ttbFeed),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // Replaces the whole bypass list with the ids of the tags selected
                            // now. Clearing the box stores an empty array, which turns off every
                            // bypass. The save happens before the modal is closed.
                            ProGetConfig.Web.IntegratedAuthenticationBypass = ttbFeed.SelectedTags.Select(f => FeedCache.GetFeed(f).Feed_Id).ToArray();
                            CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
    protected sealed override void AddSideBySideResources()
    {
        // Loads the stylesheet for this page next to its other resources.
        this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/security/userdirectories/integratedauthenticationadvancedpage.cs.css"));
    }
}
