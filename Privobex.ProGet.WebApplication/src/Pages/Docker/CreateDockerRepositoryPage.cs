/*
 * Shows a modal form that creates a Docker feed from a typed name, then closes and sends the
 * parent page to the new feed's management page. The name box's server-side check rejects names
 * already taken by any feed. The save handler returns early when the page is invalid, so a name
 * that fails that check never reaches the create call.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [PageTitle("Create Docker Repository")]
    [CanonicalUrl("/containers/create-docker-repository")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class CreateDockerRepositoryPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateDockerRepositoryPage>();
        }

        protected override void CreateChildControls()
        {
            var txtName = new SimpleInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = value =>
                {
                    // Trims the input and compares it, ignoring case, against every name
                    // Feeds_GetFeeds(true) returns, so " MyRepo " collides with an existing
                    // "myrepo".
                    if (DB.Feeds_GetFeeds(true).Any(f => string.Equals(f.Feed_Name, value.Trim(), StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Another asset directory or feed has this name.");

                    return default;
                }
            };

            var btnSave = new PostBackButtonLink("Create Docker Repository", () =>
            {
                // Returns here when any validator, including the duplicate-name check, has failed,
                // so nothing is created.
                if (!this.IsValid)
                    return;

                // Trimmed the same way as in validation, so the stored name is exactly the one
                // that was checked for duplicates.
                var name = txtName.Value.Trim();
                string type = FeedTypes.Docker;
                int feedId = DB.Feeds_CreateFeed(name, type, null, null).Value;

                // Closes the modal and sends the parent to the new feed's management page, using
                // the id returned by the create call.
                this.CloseModalWindow(ManageFeedPage.BuildUrl(feedId));
            });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new B("Please keep it URL friendly"), " - the Docker repository's name is used in the API endpoint URL, and no one likes having to escape whitespace and other characters."),
                new SlimFormField("Repository name:", txtName),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
