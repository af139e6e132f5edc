/*
 * Shows instructions for publishing a crate to this feed with the cargo command-line tool. It
 * loads the Cargo feed for the query-string id and answers 404 if there is none. The feed's base
 * URL is inserted into the markdown text as the --index value. The feed object is disposed when
 * the method ends.
 */
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[ModalPage(Width = 640, Height = 480), PageTitle("Publish Crate using cargo")]
[CanonicalUrl("/cargo-packages/add-package/publish")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class PushPackageViaCargoPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => BuildUrl<PushPackageViaCargoPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is needed here only to read its base URL for the instruction text below.
        using var feed = CargoFeed.GetCargoFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

       AhControls.Add(
           this.MainContent,
           new MarkdownTextElement(
                $@"
To publish with cargo, use the `cargo publish` command in the root of your crate directory.

If you have configured your registry in the `.cargo/config.toml`, you can simply run:
```
cargo publish --registry <registry name from config>
```

Otherwise run:
```
cargo publish --index {feed.ProGetBaseUrl}
```
            "
            ),
           new ActionButtonContainer(new CloseModalButtonLink())
       );
    }
}
