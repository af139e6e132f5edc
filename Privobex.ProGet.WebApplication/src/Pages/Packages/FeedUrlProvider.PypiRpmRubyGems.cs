/*
 * Builds the links and instruction text that package and feed pages show for PyPI, RPM and
 * RubyGems feeds, through three nested factories. Each factory yields action links for a package
 * based on whether it is local or cached and on the current user's rights for its feed; each link
 * has a fixed element ID. Install instructions start with one built-in template that holds
 * $PackageName and $PackageVersion placeholders, followed by the feed's custom instructions read
 * from the database. The per-package method then fills in those placeholders for every entry. Feed
 * usage instructions follow the same shape: one built-in markdown entry, then the database
 * entries, which are flagged IsCustom.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Pages.Pypi.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class PypiUrlFactory : FeedUrlFactory<PypiFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Each condition is checked on its own, so a package can get from zero to four links. Pull
        /// is offered only for non-local packages, and the other links only for local ones.
        /// </summary>
        protected override IEnumerable<A> GetPackageLinks(BrowsablePackageInfo package)
        {
            // A cached package gets a different delete label from a package that was pushed
            // directly, but both open the same delete page.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false, null), [package.IsCached ? Localization.FeedUrlProvider.Pypi.DeleteCachedPackage : Localization.FeedUrlProvider.Pypi.DeletePackage]) { ID = "btnDelete" };

            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackageStatuses, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), [Localization.FeedUrlProvider.NuGet.SetStatus]) { ID = "btnUnlistPackage" };

            // For PyPI, pulling needs DownloadContentFromUpstream, while the RPM and RubyGems
            // factories check AddFeedContent.
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DownloadContentFromUpstream, package.Feed.FeedId))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), [Localization.FeedUrlProvider.Pypi.PullToProGet]) { ID = "btnPullToProGet" };

            // Repackaging is limited to local packages that are not cached copies. Here the
            // version goes through ToNormalizedUniqueString, while the other links use ToString.
            if (package.IsLocal && !package.IsCached && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(RepackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), "Repackage Package") { ID = "btnRepackage" };
        }
        /// <summary>
        /// Every entry from the by-feed method is new for this enumeration, so its Instruction is
        /// overwritten in place. Custom database text gets the same substitution, so custom entries
        /// can use the placeholders too. For example, name "requests" and version "2.31.0" make the
        /// pip line "pip install requests==2.31.0 -i &lt;base&gt;simple".
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            foreach (var i in GetPackageInstallInstructionsByFeed((PypiFeed)package.Feed))
            {
                // The name is replaced first. Any "$PackageVersion" that the name introduces would
                // then be replaced as well.
                i.Instruction = i.Instruction.Replace("$PackageName", package.Name).Replace("$PackageVersion", package.Version.ToString());

                yield return i;
            }
        }
        /// <summary>
        /// Both Id and Name of the built-in entry are the localized tab title. "simple" is appended
        /// directly to ProGetBaseUrl, so the base URL must end with "/" to form a separate path
        /// segment.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(PypiFeed feed)
        {
            yield return new()
            {
                Id = Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.Pypi.InstallInstructions.Pip.Caption("$PackageName")}\n```\n" +
                $"pip install $PackageName==$PackageVersion -i {feed.ProGetBaseUrl}simple" +
                $"\n```\n"
            };

            // The database query runs only when the caller enumerates past the built-in entry, and
            // it runs again on every new enumeration.
            foreach (var instruction in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.PackageInstallInstruction_Id.ToString(),
                    Name = instruction.PackageInstallInstruction_Name,
                    Instruction = instruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Unlike the RPM and RubyGems entries, the built-in PyPI entry gives only a documentation
        /// pointer and no setup commands.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(PypiFeed feed)
        {
            yield return new()
            {
                Id = "Set Up PyPi",
                Name = "Set Up PyPi",
                Instruction =
                    $"See our {feed.DocsUrl()} "
                    + $" documentation for more information."
            };


            // Custom usage instructions are passed through unchanged, with no placeholder
            // substitution.
            foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.FeedUsageInstruction_Id.ToString(),
                    Name = instruction.FeedUsageInstruction_Name,
                    Instruction = instruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed class RpmUrlFactory : FeedUrlFactory<RpmFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// The add link opens the RPM upload page for this feed and uses the ID "btnAddPackage".
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(RpmFeed feed) => new(Pages.Rpm.Packages.AddRpmPackagePage.BuildUrl(feed.FeedId), [Localization.FeedUrlProvider.Rpm.AddPackage]) { ID = "btnAddPackage" };
        /// <summary>
        /// The method contains no awaits, so the links are produced synchronously. Delete is
        /// checked only against EditFeedContent, so it is also offered for packages that are not
        /// local.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false, null), [Localization.FeedUrlProvider.Rpm.DeletePackage]) { ID = "btnDelete" };

            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackageStatuses, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), [Localization.FeedUrlProvider.NuGet.SetStatus]) { ID = "btnUnlistPackage" };

            // Pull is offered for remote RPM packages when the user may add content to the feed.
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), [Localization.FeedUrlProvider.Ruby.PullToProGet]) { ID = "btnPullToProGet" };

        }
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            foreach (var i in GetPackageInstallInstructionsByFeed((RpmFeed)package.Feed))
            {
                // For example, name "httpd" and version "2.4.57" make the command "yum install
                // httpd-2.4.57", which joins name and version with a hyphen.
                i.Instruction = i.Instruction.Replace("$PackageName", package.Name).Replace("$PackageVersion", package.Version.ToString());

                yield return i;
            }
        }
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(RpmFeed feed)
        {
            // The built-in yum entry comes first, so it is always the first tab, ahead of any
            // custom entries.
            yield return new()
            {
                Id = Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.Rpm.InstallInstructions.Yum.Caption("$PackageName")}\n```\n" + $"yum install $PackageName-$PackageVersion" +
                "\n```\n"
            };
            foreach (var instruction in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.PackageInstallInstruction_Id.ToString(),
                    Name = instruction.PackageInstallInstruction_Name,
                    Instruction = instruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(RpmFeed feed)
        {
            // In a $$ raw string a single brace is literal and {{...}} interpolates. The feed name
            // therefore becomes both the .repo file name and the repository section header. The
            // generated repository turns signature checking off (gpgcheck=0).
            yield return new()
            {
                Id = "Integrate with Yum",
                Name = "Integrate with Yum",
                Instruction =
                    $$"""

                      To configure yum to use the **{{feed.FeedName}}** ProGet feed, create `/etc/yum.repos.d/{{feed.FeedName}}.repo` with the content:

                      ```
                      [{{feed.FeedName}}]
                      name={{feed.FeedName}}
                      baseurl={{feed.ProGetBaseUrl}}
                      gpgcheck=0
                      enabled=1
                      ```

                      Note that it is not necessary to use the exact name specified here, but including the ProGet feed name is recommended to make the source easier to identify.

                      See our {{feed.DocsUrl()}}  documentation for more information.

                      """
            };


            // Entries from the database follow the built-in entry in the order the query returns
            // them.
            foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.FeedUsageInstruction_Id.ToString(),
                    Name = instruction.FeedUsageInstruction_Name,
                    Instruction = instruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed class RubyGemsUrlFactory : FeedUrlFactory<RubyGemsFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// The add link opens the gem upload page for this feed.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(RubyGemsFeed feed) => new(Pages.RubyGems.Gems.AddGemPage.BuildUrl(feed.FeedId), [Localization.FeedUrlProvider.Ruby.AddGem]) { ID = "btnAddPackage" };
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Extended data is edited per gem name, with no version, so one link covers every
            // version of the gem.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditPackageExtendedData, package.Feed.FeedId))
                yield return new ModalHyperLink(EditGemExtendedDataPage.BuildUrl(package.Feed.FeedId, package.Name), [Localization.FeedUrlProvider.Ruby.EditGem]) { ID = "btnEditPackage" };

            // Delete is allowed for local or cached gems, which is broader than the PyPI rule.
            if ((package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false, null), [Localization.FeedUrlProvider.Ruby.DeleteGem]) { ID = "btnDelete" };

            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackageStatuses, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), [Localization.FeedUrlProvider.NuGet.SetStatus]) { ID = "btnUnlistPackage" };

            // The pull page gets feed ID, name and version as separate values instead of the
            // package object used by the PyPI and RPM pull links.
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddFeedContent, package.Feed.FeedId))
                yield return new ModalHyperLink(PullGemPage.BuildUrl(package.Feed.FeedId, package.Name, package.Version.ToString()), [Localization.FeedUrlProvider.Ruby.PullToProGet]) { ID = "btnPullToProGet" };

        }
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            foreach (var i in GetPackageInstallInstructionsByFeed((RubyGemsFeed)package.Feed))
            {
                // package.Group stands in for $PackagePlatform here. The built-in template does
                // not contain that placeholder, but custom database instructions may.
                i.Instruction = i.Instruction.Replace("$PackageName", package.Name).Replace("$PackagePlatform", package.Group).Replace("$PackageVersion", package.Version.ToString());

                yield return i;
            }
        }
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(RubyGemsFeed feed)
        {
            // The command text comes from GetInstallationInstructions, called with placeholder
            // tokens, so substitution happens later in the per-package method.
            yield return new()
            {
                Id = Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.Ruby.InstallInstructions.Gem.Caption("$PackageName")}\n```\n" +
                $"{GetInstallationInstructions("$PackageName", "$PackageVersion", "$PackagePlatform")}" +
                "\n```\n                "
            };

            foreach (var instruction in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.PackageInstallInstruction_Id.ToString(),
                    Name = instruction.PackageInstallInstruction_Name,
                    Instruction = instruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// The result has the form "gem install NAME -v VERSION". Called with the tokens, it gives
        /// "gem install $PackageName -v $PackageVersion". The platform argument is not written into
        /// the output.
        /// </summary>
        private static string GetInstallationInstructions(string name, string version, string platform)
        {
            var builder = new StringBuilder();
            builder.Append("gem install ");
            builder.Append(name);
            builder.Append(" -v ");
            builder.Append(version);
            return builder.ToString();
        }

        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(RubyGemsFeed feed)
        {
            // The scheme is saved here because it is stripped from the URL below and then put back
            // in front of the credentials.
            var useHttps = feed.ProGetBaseUrl.StartsWith("https://");

            yield return new()
            {
                Id = "Integrate with Gem",
                Name = "Integrate with Gem",
                Instruction =
                    $"""

                     To configure Gem to use the **{feed.FeedName}** ProGet feed, run the following command:

                     ```
                     gem sources --add {feed.ProGetBaseUrl}
                     ```

                     **Note: the trailing / in the feed URL is required.**

                     To configure Gem to work with authenticated feeds, you will need to append login credentials in the URL.  To do that, run the following command:

                     ```
                     gem sources --add {(useHttps ? "https://" : "http://") + "<username>:<password>@" + feed.ProGetBaseUrl.Replace("http://", string.Empty).Replace("https://", string.Empty)}
                     ```

                     To use an API key, use _api_ as the username and the api key as the password.

                     See our {feed.DocsUrl()}  documentation for more information.

                     """
            };


            // The custom usage entries are appended after the built-in one, just as in the other
            // two factories.
            foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new()
                {
                    Id = instruction.FeedUsageInstruction_Id.ToString(),
                    Name = instruction.FeedUsageInstruction_Name,
                    Instruction = instruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }
}
