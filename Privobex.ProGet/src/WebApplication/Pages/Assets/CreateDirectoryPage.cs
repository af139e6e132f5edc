/*
 * Shows a modal form that creates one subfolder with a user-given name under the folder path
 * passed in the query string, in the feed given by id.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
[CanonicalUrl("/asset-properties/create-directory")]
[PageTitle("Create Subdirectory")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_AddPackage)]
internal sealed class CreateDirectoryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? Path { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string? path)
        => HttpArgumentProvider.BuildUrl<CreateDirectoryPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override void CreateChildControls()
    {
        // The pattern rejects slashes and backslashes, so the name is a single path segment of at
        // most 200 characters.
        AhTextInput txtName = new()
        {
            MaxLength = 200,
            Required = true,
            Pattern = @"^[^/\\]+$"
        };

        PostBackButtonLink btn = new()
        {
            InnerText = "Create Subdirectory",
            ClickAsync = async () =>
            {
                // The feed is disposed right after the create call, before the modal closes.
                using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                {
                    await feed.CreateDirectoryAsync(PathEx.Combine(this.Path, txtName.Value));
                }

                // Reached only when CreateDirectoryAsync completes; if it throws, the modal stays
                // open.
                this.CloseModalWindow(true, null, null);
            }
        };

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new ActionButtonContainer(btn, new CloseModalButtonLink())
        );
    }
}
