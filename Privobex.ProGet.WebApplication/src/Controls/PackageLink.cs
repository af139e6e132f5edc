/*
 * Builds a hyperlink to a package's overview page from one of three package row shapes. The link
 * text has the form "group/name version", or "name version" when there is no group. Each
 * constructor passes the base link a URL and text computed by static helpers. All the URL helpers
 * end in the four-argument GetPackageUrl, which hands feed, group, name and version to
 * PackageOverviewPage.BuildUrl. npm scoped names stored without a group are split into scope and
 * name before the URL is built, but the link text keeps the unsplit name.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class PackageLink : A
    {
        public PackageLink(DashboardPackages_Latest p)
            : base(GetPackageUrl(p), GetPackageText(p.Package_Id, p.Group_Id, p.Version_Text))
        {
        }
        /// <summary>
        /// When addStatusIcons is set, small unlisted and deprecated icons are appended after the
        /// text, unlisted first, and a package can show both.
        /// </summary>
        public PackageLink(FeedPackageVersions_Extended p, bool addStatusIcons = false)
            : base(GetPackageUrl(p), GetPackageText(p.Package_Name, p.PackageGroup_Name, p.Package_Version))
        {
            if (addStatusIcons)
            {
                if (p.Listed_Indicator == YNIndicator.No)
                {
                    this.Controls.AddFluent(
                        " ",
                        new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted")
                        {
                            Style = "height: 12px; margin-left: 2px;",
                            Title = "Unlisted"
                        }
                    );
                }

                if (p.IsDeprecated)
                {
                    this.Controls.AddFluent(
                        " ",
                        new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated")
                        {
                            Style = "height: 12px; margin-left: 2px;",
                            Title = "Deprecated"
                        }
                    );
                }
            }
        }
        /// <summary>
        /// Rows with analysis carry only a package type rather than a feed type name, so this
        /// constructor uses the IPackageVersionId overload. That overload maps the package type to
        /// a feed type before the npm check.
        /// </summary>
        public PackageLink(FeedPackageVersions_WithAnalysis p)
            : base(GetPackageUrl(p.Feed_Id, p), GetPackageText(p.Package_Name, p.PackageGroup_Name, p.Package_Version))
        {
        }

        private static string GetPackageUrl(int feedId, IPackageVersionId p)
        {
            // hack to handle npm scoped packages with a one-off fix
            if (FeedTypes.FromPUrlPackageType(p.PackageType_Name) == "npm" && p.PackageGroup_Name == null && p.Package_Name.StartsWith('@'))
            {
                // For example "@scope/pkg" with a null group becomes group "@scope" and name
                // "pkg", so the overview URL gets the scope as its group.
                var components = p.Package_Name.Split("/");
                return GetPackageUrl(feedId, components[1], components[0], p.Package_Version);
            }

            return GetPackageUrl(feedId, p.Package_Name, p.PackageGroup_Name, p.Package_Version);
        }
        private static string GetPackageUrl(FeedPackageVersions_Extended p)
        {
            // hack to handle npm scoped packages with a one-off fix
            if (p.FeedType_Name == "npm" && p.PackageGroup_Name == null && p.Package_Name.StartsWith('@'))
            {
                var components = p.Package_Name.Split("/");
                return GetPackageUrl(p.Feed_Id, components[1], components[0], p.Package_Version);
            }

            return GetPackageUrl(p.Feed_Id, p.Package_Name, p.PackageGroup_Name, p.Package_Version);
        }
        private static string GetPackageUrl(DashboardPackages_Latest p)
        {
            // hack to handle npm scoped packages with a one-off fix
            if (p.FeedType_Name == "npm" && p.Group_Id == null && p.Package_Id.StartsWith('@'))
            {
                var components = p.Package_Id.Split("/");
                return GetPackageUrl(p.Feed_Id, components[1], components[0], p.Version_Text);
            }

            return GetPackageUrl(p.Feed_Id, p.Package_Id, p.Group_Id, p.Version_Text);
        }
        /// <summary>
        /// A null or empty group gives "pkg 1.0.0"; otherwise the result is "grp/pkg 1.0.0".
        /// </summary>
        private static string GetPackageText(string name, string group, string version)
        {
            if (!string.IsNullOrEmpty(group))
            {
                return group + "/" + name + " " + version;
            }
            else
            {
                return name + " " + version;
            }
        }
        /// <summary>
        /// Callers pass the package before the group, but BuildUrl takes the group before the
        /// package, so the order is swapped here.
        /// </summary>
        private static string GetPackageUrl(int feedId, string packageId, string groupId, string version)
        {
            return PackageOverviewPage.BuildUrl(feedId, groupId, packageId, version);
        }
    }
}
