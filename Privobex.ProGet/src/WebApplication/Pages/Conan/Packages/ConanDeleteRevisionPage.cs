/*
 * Confirms and then deletes one recipe revision of a Conan package version. Name, version and
 * revision come from the query string, and user and channel are optional. The page loads the
 * packages of that version, and the newest published one decides whether the revision is called
 * the latest. The Delete button's handler then deletes, one by one, each loaded package whose rrev
 * qualifier equals the requested revision. Afterwards it closes the modal and sends the user to
 * the version's overview page.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.HttpException;

namespace Privobex.ProGet.WebApplication.Pages.Conan.Packages;

[ModalPage(Height = 250)]
[SecuredTaskRequired(ProGetSecuredTask.DeletePackages)]
[CanonicalUrl("/conan-packages/delete-revision")]
internal sealed class ConanDeleteRevisionPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Name, Version and Revision are also checked for emptiness at render time, because the
    /// attribute alone does not reject an empty value.
    /// </summary>
    [QueryStringArgument]
    public string Name { get; set; }
    /// <summary>
    /// User and Channel may be absent; they are passed through as null to ConanPackageId.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string User { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Channel { get; set; }
    [QueryStringArgument]
    public string Version { get; set; }
    [QueryStringArgument]
    public string Revision { get; set; }

    /// <summary>
    /// user and channel default to null, so callers for recipes without user/channel can omit them.
    /// </summary>
    public static string BuildUrl(int feedId, string name, string version, string revision, string user = null, string channel = null)
    {
        return HttpArgumentProvider.BuildUrl(
            typeof(ConanDeleteRevisionPage),
            Arg("FeedId", feedId),
            Arg("Name", name),
            Arg("User", user),
            Arg("Channel", channel),
            Arg("Version", version),
            Arg("Revision", revision)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // Each missing value throws a 400 error naming the missing argument, before any feed is
        // opened.
        if (string.IsNullOrEmpty(this.Name))
            throw BadRequest("name");
        if (string.IsNullOrEmpty(this.Version))
            throw BadRequest("version");
        if (string.IsNullOrEmpty(this.Revision))
            throw BadRequest("revision");

        this.Title = "Delete " + this.Revision;

        // The cast assumes FeedId names a Conan feed; another feed type would throw
        // InvalidCastException here.
        using (var feed = (ConanFeed)Feed.GetFeed(this.FeedId))
        {
            var packageId = new ConanPackageId(this.Name, this.Version, this.User, this.Channel);

            // The listing is materialized once, and the delete handler reuses this same list
            // instead of querying again.
            var packages = await feed.GetPackagesAsync(packageId.ToPackageNameId(), this.Version).ToListAsync();
            // When the version has no packages, nothing is added: no warning, no Delete button and
            // no Close button.
            if (packages.Count > 0)
            {
                // The latest revision is the rrev of the newest package by Published. For example,
                // if packages with rrev "a" and "b" are published on day 1 and day 2, the result
                // is "b", and deleting "b" triggers the warning.
                string requestedRevision = packages.MaxBy(p => p.Published).PUrl.Qualifier["rrev"];

                if (requestedRevision == this.Revision)
                {
                    this.MainContent.Add(
                        InfoBox.Warning(
                            new P("This is the ", new B("latest revision"), " of the ", new B(packageId), " recipe."),
                            new P("Are you sure you want to delete this revision? This is permanent.")
                        )
                    );
                }
                else
                {
                    this.MainContent.Add(
                        InfoBox.Info(
                            new P("Are you sure you want to delete this revision? This is permanent.")
                        )
                    );
                }

                // The Delete button is red to mark a destructive action, and Close dismisses the
                // modal without changes.
                this.MainContent.Add(
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Delete Revision",
                            async () =>
                            {
                                // The handler opens its own feed because the outer one is disposed
                                // when the using block above ends.
                                using var deleteFeed = (ConanFeed)Feed.GetFeed(this.FeedId);
                                // Packages whose rrev differs are skipped, so only the requested
                                // revision is removed, with one delete call per matching package.
                                foreach (var package in packages)
                                {
                                    var qualifier = package.PUrl.Qualifier;
                                    if (qualifier["rrev"] != this.Revision)
                                        continue;

                                    await deleteFeed.DeletePackageAsync(package.PUrl, true);
                                }

                                // The overview URL needs the group and name form of the id, which
                                // ToPackageNameId supplies, together with the version just
                                // affected.
                                var p = packageId.ToPackageNameId();
                                this.CloseModalWindow(PackageOverviewPage.BuildUrl(this.FeedId, p.Group, p.Name, this.Version));
                            }
                        ).Red(),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
