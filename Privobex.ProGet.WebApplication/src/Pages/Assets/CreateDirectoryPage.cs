/*
 * Shows a modal that creates one subdirectory with a typed name under the folder given by Path in
 * the feed given by FeedId. The new path is Path combined with the name, and the modal closes once
 * the feed has created the directory.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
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
    [CanonicalUrl("/asset-properties/create-directory")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [PageTitle("Create Subdirectory")]
    [SecuredTaskRequired(ProGetSecuredTask.Deploy)]
    internal sealed class CreateDirectoryPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string? Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string? path) => HttpArgumentProvider.BuildUrl<CreateDirectoryPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

        protected override void CreateChildControls()
        {
            // The pattern rejects "/" and "\" so the name is a single path segment and cannot
            // reach into other folders; it is limited to 200 characters.
            var txtName = new AhTextInput()
            {
                MaxLength = 200,
                Pattern = @"^[^/\\]+$",
                Required = true
            };

            var btnRename = new PostBackButtonLink()
            {
                InnerText = "Create Subdirectory",
                ClickAsync = async () =>
                {
                    // The feed is opened inside the click handler and disposed before the modal is
                    // closed.
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    {
                        await feed.CreateDirectoryAsync(PathEx.Combine(this.Path, txtName.Value), null, null, null);
                    }
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new ActionButtonContainer(
                    btnRename,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
