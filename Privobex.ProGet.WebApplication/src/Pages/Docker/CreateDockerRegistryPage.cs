/*
 * Shows a modal form that creates a Docker registry, which is stored as a feed of type "Docker".
 * The server-side validator rejects names that change under URL escaping, as well as names already
 * used by any existing feed, ignoring case. The submit handler then serializes a config with
 * common blob storage enabled, creates the feed, and closes the modal with the new feed's
 * properties page as its target.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [CanonicalUrl("/containers/create-docker-registry")]
    [SecuredTaskRequired(ProGetSecuredTask.GlobalConfig)]
    [ModalPage(MinimumHeight = 200, MinimumWidth = 640)]
    [PageTitle("Create Docker Registry")]
    internal sealed class CreateDockerRegistryPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CreateDockerRegistryPage>();
        }

        protected override void CreateChildControls()
        {
            var txtName = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = value =>
                {
                    // The submit handler applies the same trim, so the validated name and the
                    // stored name match.
                    var sanitized = value.Trim();

                    // For example, "my registry" escapes to "my%20registry" and is rejected, while
                    // "my-registry" is unchanged and passes.
                    if (Uri.EscapeDataString(sanitized) != sanitized)
                        return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");

                    var existingFeeds = DB.Feeds_GetFeeds(true);
                    // The comparison is ordinal and ignores case, so "Images" collides with an
                    // existing "images".
                    if (existingFeeds.Any(f => string.Equals(f.Feed_Name, sanitized, System.StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");

                    return new ValidationResults();
                }
            };

            var btnSubmit = new PostBackButtonLink("Create Docker Registry", () =>
            {
                // IsValid reflects the ServerValidate result above, so nothing is created for a
                // rejected name.
                if (!this.IsValid)
                    return;

                //validated above..
                var name = txtName.Value.Trim();

                var feedTypeName = "Docker";

                var config = new DockerFeedConfig { UseCommonBlobStorage = true };
                // The config is persisted as XML and passed to feed creation along with the name
                // and type.
                var serializedConfig = Persistence.SerializeToPersistedObjectXml(config);

                var feedid = DB.Feeds_CreateFeed(name, feedTypeName, serializedConfig).Value;

                // The id of the new feed builds the properties page URL handed to the closing
                // modal.
                this.CloseModalWindow(ManageFeedPropertiesPage.BuildUrl(feedId: feedid));
            });

            this.MainContent.Add(
                new SlimFormField("Registry name:", txtName),
                new ActionButtonContainer(
                  btnSubmit,
                  new CloseModalButtonLink()
                )
            );
        }
    }
}
