/*
 * Modal help page showing how to publish a crate with cargo publish. The crate can go either
 * through a registry configured in .cargo/config.toml or directly to the feed's index URL. The
 * feed is loaded only to read its ProGetBaseUrl and is disposed once the content is built.
 */
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Publish Crate using cargo")]
[CanonicalUrl("/cargo-packages/add-package/publish")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class PushPackageViaCargoPage : ProGetSimplePage, Privobex.ProGet.WebApplication.Security.IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushPackageViaCargoPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // A null feed result becomes an HTTP 404 rather than a null reference when ProGetBaseUrl
        // is read.
        using (var feed = CargoFeed.GetCargoFeed(FeedId) ?? throw new HttpException(404, "Feed not found."))
        {
            MainContent.Add(
                new Controls.MarkdownTextElement($@"
To publish with cargo, use the `cargo publish` command in the root of your crate directory.

If you have configured your registry in the `.cargo/config.toml`, you can simply run:
```
cargo publish --registry <registry name from config>
```

Otherwise run:
```
cargo publish --index {feed.ProGetBaseUrl}
```
            "),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
