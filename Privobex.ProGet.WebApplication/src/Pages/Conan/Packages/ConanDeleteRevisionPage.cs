/*
 * Confirms and then deletes one recipe revision of a Conan package version. The first render
 * validates the arguments, loads the packages for that name and version, and shows a stronger
 * warning when the revision is the newest. The Delete button's postback deletes every captured
 * package whose rrev matches, then closes the modal onto the version's overview page. The page
 * requires the Delete task, scoped to FeedId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conan.Packages
{
    [ModalPage(Height = 250)]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Delete)]
    [CanonicalUrl("/conan-packages/delete-revision")]
    internal sealed class ConanDeleteRevisionPage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument]
        public string Name { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string User { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Channel { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }
        [QueryStringArgument]
        public string Revision { get; set; }

        public static string BuildUrl(int feedId, string name, string version, string revision, string user = null, string channel = null) => HttpArgumentProvider.BuildUrl<ConanDeleteRevisionPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(Name), name),
            Arg(nameof(User), user),
            Arg(nameof(Channel), channel),
            Arg(nameof(Version), version),
            Arg(nameof(Revision), revision)
        );

        protected override async Task CreateChildControlsAsync()
        {
            // The feed is checked before the arguments, so a bad feed id yields 404 even when
            // other arguments are also missing.
            using var feed = (ConanFeed)Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
            if (string.IsNullOrEmpty(this.Name))
                throw new HttpException(400, "Missing required argument: name");
            if (string.IsNullOrEmpty(this.Version))
                throw new HttpException(400, "Missing required argument: version");
            if (string.IsNullOrEmpty(this.Revision))
                throw new HttpException(400, "Missing required argument: revision");

            this.Title = $"Delete {this.Revision}";

            // The name-only form of this id drives both the package lookup and the overview link
            // shown after deletion.
            var parsedId = new ConanPackageId(this.Name, this.Version, this.User, this.Channel);

            // find the currently selected version 
            var packages = await feed.GetPackagesAsync(parsedId.ToPackageNameId(), this.Version).ToListAsync();
            // With no matching packages the page renders empty, without a Delete button.
            if (packages.Count == 0)
                return;

            // The latest revision is the rrev of the package with the newest Published time. If r1
            // was published before r2, Revision=r2 shows this warning and Revision=r1 shows the
            // plain confirmation.
            if (packages.MaxBy(p => p.Published).PUrl.Qualifier["rrev"] == this.Revision)
                this.MainContent.Add(InfoBox.Warning(new P("This is the ", new B("latest revision"), " of the ", new B(parsedId), " recipe."), new P("Are you sure you want to delete this revision? This is permanent.")));
            else
                this.MainContent.Add(InfoBox.Info(new P("Are you sure you want to delete this revision? This is permanent.")));

            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Revision", async () =>
                    {
                        // The feed opened during rendering is disposed when
                        // CreateChildControlsAsync returns, so the postback opens its own. If that
                        // feed is gone, the handler returns and the modal stays open.
                        using var feed = (ConanFeed)Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);
                        if (feed == null)
                            return;

                        // This loop walks the list captured at render time rather than querying
                        // again, and deletes every entry with a matching rrev, not just the first.
                        foreach (var p in packages)
                        {
                            var rrev = p.PUrl.Qualifier["rrev"];
                            if (rrev == this.Revision)
                            {
                                await feed.DeletePackageAsync(p.PUrl);
                            }
                        }

                        var name = parsedId!.ToPackageNameId();
                        this.CloseModalWindow(PackageOverviewPage.BuildUrl(this.FeedId, name.Group, name.Name, this.Version));
                    }) { Classes = { "red" } },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
