/*
 * Modal page that collects a name and creates a Debian-type feed from it. The name box validates
 * on the server: it trims the input, rejects any name that URL escaping would change, and rejects
 * a case-insensitive match against the existing feeds. The Create button's postback handler checks
 * page validity again and serializes a default DebianFeedData to XML. It then inserts the feed and
 * closes the modal, sending the browser to that feed's management page.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Feeds
{
    [PageTitle("Create Debian Repository")]
    [CanonicalUrl("/feeds/create-debian-repository")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.Manage_Feeds)]
    internal sealed class CreateDebianRepositoryPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateDebianRepositoryPage>();
        }

        protected override void CreateChildControls()
        {
            var txtName = new SimpleInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = arg =>
                {
                    var name = arg.Trim();
                    // A name passes only if escaping leaves it unchanged; for example "my repo"
                    // fails because the space becomes %20, while "my-repo" passes.
                    if (Uri.EscapeDataString(name) != name)
                    {
                        return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");
                    }
                    else if (DB.Feeds_GetFeeds(true).Any(f => string.Equals(f.Feed_Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");
                    }
                    return default;
                }
            };
            var btnCreate = new PostBackButtonLink(
                "Create Debian Repository",
                () =>
                {
                    // Stopping here when page validation failed keeps a name rejected by
                    // ServerValidate from being inserted.
                    if (!this.IsValid)
                        return;

                    // The name is trimmed the same way as in ServerValidate, so the stored name is
                    // the one that passed the escape and duplicate checks.
                    var name = txtName.Value.Trim();
                    var type = FeedTypes.Debian;
                    var feedXml = Persistence.SerializeToPersistedObjectXml(new DebianFeedData());
                    // Value unwraps the returned id, which then builds the URL of the new feed's
                    // management page.
                    int feedId = DB.Feeds_CreateFeed(name, type, feedXml, null).Value;


                    this.CloseModalWindow(ManageFeedPage.BuildUrl(feedId));
                }
            );

            this.MainContent.Add(
                new SlimFormField("Repository name:", txtName),
                new ActionButtonContainer(
                    btnCreate,
                    new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}
