/*
 * Modal confirmation page that deletes either one version or every version of a Debian package in
 * a feed, limited to a single architecture. The query string names the feed, component, package,
 * version and architecture, plus a DeleteAllVersions flag. The two hollow links reload this page
 * with that flag flipped. During rendering the feed is resolved only to validate it and parse the
 * version for the warning text. The delete button's postback opens its own feed, loads the stored
 * versions from the database, filters them, deletes each one by its package URL, and then closes
 * the modal pointing at the feed's package list.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages
{
    [CanonicalUrl("/packages/debian/delete")]
    [SecuredTaskRequired(ProGetSecuredTask.DeletePackages)]
    [ModalPage]
    internal class DeleteDebianPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageComponent { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }
        [QueryStringArgument]
        public string PackageArchitecture { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool DeleteAllVersions { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// deleteAllVersions is bool? so callers can leave it unset. The page's own
        /// DeleteAllVersions is an optional bool, so when it is absent it reads as false.
        /// </summary>
        public static string BuildUrl(int feedId, string packageComponent, string packageName, string packageVersion, string packageArchitecture = null, bool? deleteAllVersions = null)
        {
            return HttpArgumentProvider.BuildUrl<DeleteDebianPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageComponent), packageComponent),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageVersion), packageVersion),
                Arg(nameof(PackageArchitecture), packageArchitecture),
                Arg(nameof(DeleteAllVersions), deleteAllVersions)
            );
        }

        protected override void CreateChildControls()
        {
            // Example: name "curl", architecture "amd64", component "main" gives "curl:amd64
            // (main)". In single-version mode the title then becomes "Delete curl:amd64 (main) v"
            // followed by the version.
            var packageFullName = $"{this.PackageName}:{this.PackageArchitecture} ({this.PackageComponent})";
            this.Title = this.DeleteAllVersions
                ? $"Delete " + packageFullName
                : "Delete " + packageFullName + " v" + this.PackageVersion;

            var ctlDeleteButton = new PostBackButtonLink
            {
                InnerText = "Delete Package",
                Color = ButtonColor.Red
            };

            // A missing feed yields a 404 and a feed that cannot be browsed yields a 400. This
            // feed instance is disposed when CreateChildControls returns, which is why the click
            // handler fetches its own.
            using var feed = DebianFeed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            if (feed is not IBrowsablePackageFeed browsable)
                throw new HttpException(400, "Feed does not support browsing.");

            // This id is used only for the confirmation text, through its FullName and parsed
            // Version.
            var id = new BrowsablePackageId(
                this.PackageComponent,
                this.PackageName,
                browsable.ParseVersion(this.PackageVersion),
                null
            );

            ctlDeleteButton.ClickAsync = async () =>
            {
                // This is a fresh feed instance for this click. The finally block disposes it
                // whether the deletions succeed or throw.
                var feed = DebianFeed.GetDebianFeed(this.FeedId);

                try
                {
                    // Fetches every stored version of this package name in the given component,
                    // filtered to the "deb" type. Narrowing to a version and architecture happens
                    // in memory below.
                    var versions = await DB.FeedPackageVersions_GetPackageVersionsAsync(this.FeedId, null, "deb", this.PackageComponent, this.PackageName);
                    IEnumerable<FeedPackageVersions_Extended> packages = versions;

                    // In single-version mode, the stored version string must equal the
                    // query-string version exactly.
                    if (!this.DeleteAllVersions)
                        packages = packages.Where(v => v.Package_Version == this.PackageVersion);

                    // Architecture is stored in the package URL qualifiers. Each row's
                    // Qualifier_Text is parsed and its "arch" value must match, so other
                    // architectures with the same name and version are left in place.
                    packages = packages.Where(v => new PUrlQualifier(v.Qualifier_Text)["arch"] == this.PackageArchitecture);

                    // Deletions run one after another. If one throws, the remaining ones are not
                    // attempted and the modal stays open.
                    foreach (var package in packages)
                    {
                        await feed.DeletePackageAsync(package.GetPUrl());
                    }

                    // Runs only after every matching version has been deleted. The modal closes
                    // with the feed's package list URL.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
                finally
                {
                    if (feed != null)
                        feed.Dispose();
                }
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete ", new B($"{id.FullName} {id.Version}"), "?"))
                {
                    // Exactly one of the two warnings, and one of the two mode-switch links below,
                    // is visible, chosen by DeleteAllVersions.
                    Visible = !this.DeleteAllVersions
                },
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete all ", new B(id.FullName), " versions?"))
                {
                    Visible = this.DeleteAllVersions
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.FeedId, this.PackageComponent, this.PackageName, this.PackageVersion, this.PackageArchitecture, true), "Delete All Versions...")
                        {
                            Color = ButtonColor.Red,
                            Hollow = true,
                            Visible = !this.DeleteAllVersions
                        },
                        new ButtonLink(BuildUrl(this.FeedId, this.PackageComponent, this.PackageName, this.PackageVersion, this.PackageArchitecture, false), "Delete Specific Version...")
                        {
                            Color = ButtonColor.Red,
                            Hollow = true,
                            Visible = this.DeleteAllVersions
                        }
                    ),
                    ctlDeleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
