/*
 * Modal page that creates an asset directory from a single name. The name is checked the same way
 * feed names are: it is trimmed, may not contain characters that need URL escaping, and may not
 * equal any existing feed name, ignoring case. The entry is then stored as a feed of type Asset
 * with no configuration, and the opener is sent to its management page.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [PageTitle("Create Asset Directory")]
    [CanonicalUrl("/administration/feeds/create-asset-directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class CreateAssetDirectoryPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateAssetDirectoryPage>();

        protected override void CreateChildControls()
        {
            var txtName = new SimpleInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = v =>
                {
                    var trimmedValue = v.Trim();
                    // For example "photos 2" fails because the space would become %20, and an
                    // existing feed named "Photos" blocks "photos".
                    if (Uri.EscapeDataString(trimmedValue) != trimmedValue)
                        return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");
                    else if (DB.Feeds_GetFeeds(YNIndicator.Yes).Any(f => string.Equals(f.Feed_Name, trimmedValue, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");

                    return default(ValidationResults);
                }
            };

            var btnCreate = new PostBackButtonLink("Create Asset Directory", () =>
            {
                if (!this.IsValid)
                    return;

                // Unlike feed creation, this call is synchronous and passes null config; the name
                // is trimmed to match what the validator checked.
                int assetId = DB.Feeds_CreateFeed(txtName.Value.Trim(), Privobex.ProGet.Data.Domains.FeedTypes.Asset, null).Value;

                this.CloseModalWindow(ManageFeedPage.BuildUrl(assetId));
            });

            this.MainContent.Add(
                new SlimFormField("Asset directory name:", txtName),
                new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
            );
        }
    }
}
