/*
 * Builds the page pieces for two apt-based feed types: action links for a package, package install
 * instructions, and the feed's apt setup text. Each install-instruction method first yields a
 * built-in apt template containing $-placeholders, then every custom instruction stored for the
 * feed in the database. The per-package method then substitutes the package's values into each
 * yielded template, custom ones included. Feed usage output follows the same order: one generated
 * apt integration block, then the stored custom blocks. The generic base class routes non-generic
 * interface calls to the typed overrides by casting the argument, so a feed or package of the
 * wrong type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    /// <summary>
    /// Factory for Debian2 feeds, whose apt source line names a distribution and components rather
    /// than the feed itself.
    /// </summary>
    private sealed class Debian2UrlFactory : FeedUrlFactory<Debian2Feed, BrowsablePackageInfo>
    {
        public override ModalHyperLink GetAddPackageLink(Debian2Feed feed) => new(Privobex.ProGet.WebApplication.Pages.Debian2.Packages.AddDebianPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Debian.AddPackage);

        /// <summary>
        /// The three checks are independent. A local package can get delete and set-status links. A
        /// cached, non-local package can get delete and pull links. A remote-only package can get
        /// at most a pull link.
        /// </summary>
        protected override IEnumerable<A> GetPackageLinks(BrowsablePackageInfo package)
        {
            if (package.IsLocal || package.IsCached)
            {
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_DeletePackage, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false), Localization.FeedUrlProvider.Debian.DeletePackage) { ID = "btnDelete" };
            }
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_AlterPackageProperties, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus) { ID = "btnUnlistPackage" };
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_PullPackage, package.Feed.FeedId))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Ruby.PullToProGet) { ID = "btnPullToProGet" };
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            // Formatted once and reused for every instruction in the loop.
            var pkgVersion = package.Version.ToString();

            // The by-feed method builds new instruction objects on every enumeration, so
            // overwriting Instruction below changes only the copy handed to this caller.
            foreach (var i in this.GetPackageInstallInstructionsByFeed((Debian2Feed)package.Feed))
            {
                // Replace is ordinal and case-sensitive. Only the name is HTML-encoded, so for
                // package libfoo at version 1.2-3 the built-in template becomes sudo apt install
                // "libfoo=1.2-3".
                i.Instruction = i.Instruction
                    .Replace("$PackageName", HttpUtility.HtmlEncode(package.Name))
                    .Replace("$PackageVersion", pkgVersion);

                yield return i;
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(Debian2Feed feed)
        {
            // The built-in apt entry always comes first, and its Id and Name are both the
            // localized tab title.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Instruction = "```\nsudo apt update\nsudo apt install \"$PackageName=$PackageVersion\"\n```"
            };

            // Custom entries keep their database id as a string Id and are flagged IsCustom so
            // callers can tell them from the built-in one.
            foreach (var i in DB.Packages_GetInstallInstructions(feedId: feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = i.PackageInstallInstruction_Id.ToString(),
                    Name = i.PackageInstallInstruction_Name,
                    Instruction = i.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        public override async IAsyncEnumerable<FeedUsageInstruction> GetFeedUsageInstructionsAsync(Debian2Feed feed, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Produces the "deb <url>" prefix of the source line. Credentials are added only when
            // anonymous users lack download rights on the feed.
            string baseUrl(Debian2Feed feed)
            {
                var proGetUrl = feed.ProGetBaseUrl;
                // Checks the anonymous user's rights, not the current user's. A logged-in user
                // still sees credentials in the URL whenever anonymous access is denied.
                if (!new UserContext(Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser).CanPerformTask(ProGetSecuredTask.Feed_Download, feed.FeedId))
                {
                    // The password is always the literal placeholder; the user name is the current
                    // user's, or "user" when the visitor is anonymous.
                    var uri = new UriBuilder(proGetUrl)
                    {
                        UserName = WebUserContext.IsAnonymous ? "user" : WebUserContext.UserInfo.Name,
                        Password = "password"
                    };
                    proGetUrl = uri.ToString();
                }
                return "deb " + proGetUrl;
            }

            // Stays null if reading distros throws, which later selects the "<distribution>"
            // placeholder.
            List<string> distros = null;
            // Case-insensitive and sorted, so "main" reported by two distros, or as "Main",
            // appears once, and the joined list is alphabetical.
            var components = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            // Any failure while reading distros or components is swallowed, so the apt instruction
            // still renders, using placeholders or whatever was gathered before the failure.
            try
            {
                // Sorting makes the first distro alphabetical: for jammy and bookworm, bookworm is
                // shown.
                distros = [.. feed.GetDistros()];
                distros.Sort();
                foreach (var distro in distros)
                {
                    // Only components are kept, from every distro; architectures are discarded.
                    // await using disposes the enumerator even if iteration throws.
                    await using var enumerator = feed.GetComponentsAndArchitectures(distro).GetAsyncEnumerator();
                    while (await enumerator.MoveNextAsync())
                    {
                        var (distroComponent, _) = enumerator.Current;
                        components.Add(distroComponent);
                    }
                }
            }
            catch
            {
            }

            // Null or empty distros both fall back to the placeholder text.
            var distroName = (distros?.FirstOrDefault()) ?? "<distribution>";
            // Components are joined with single spaces, for example "contrib main".
            var componentsList = AH.CoalesceString(string.Join(' ', components), "[components]");

            // The lowercased name is used for the key, keyring and list file names, and it is
            // URL-escaped only in the key URL.
            var feedNameLower = feed.FeedName.ToLowerInvariant();
            // The generated apt block precedes any stored custom usage instructions.
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with apt",
                Name = "Integrate with apt",
                Instruction = $"""
To add the **{feed.FeedName}** repository:

```
curl -fsSL {feed.ProGetBaseUrl}/keys/{Uri.EscapeDataString(feedNameLower)}.asc | sudo gpg --dearmor  -o /etc/apt/keyrings/{feedNameLower}.gpg

echo "{baseUrl(feed)} {distroName} {componentsList}" | sudo tee "/etc/apt/sources.list.d/proget-{feedNameLower}.list"
```

ProGet feeds added to apt are scoped to one distribution, and optionally to one or more components. Replace **{distroName}** in
the instructions above with whichever distribution is appropriate, and **{componentsList}** with the desired list of components.

See our {feed.DocsUrl()} documentation for more information.
"""
            };

            // Stored instructions are yielded unchanged, with no placeholder substitution.
            foreach (var fui in DB.FeedUsageInstructions_GetUsageInstructions(feedId: feed.FeedId))
            {
                yield return new FeedUsageInstruction()
                {
                    Id = fui.FeedUsageInstruction_Id.ToString(),
                    Name = fui.FeedUsageInstruction_Name,
                    Instruction = fui.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed partial class DebianUrlFactory : FeedUrlFactory<DebianFeed, BrowsableDebianPackageInfo>
    {
        /// <summary>
        /// Factory for the older Debian feed type, whose apt source line uses the feed name as the
        /// distribution.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(DebianFeed feed) => new ModalHyperLink(Privobex.ProGet.WebApplication.Pages.Debian.Packages.AddDebianPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Debian.AddPackage);

        /// <summary>
        /// Same link rules as the Debian2 factory, exposed through the async override; nothing in
        /// it awaits.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsableDebianPackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (package.IsLocal || package.IsCached)
            {
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_DeletePackage, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false), Localization.FeedUrlProvider.Debian.DeletePackage) { ID = "btnDelete" };
            }
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_AlterPackageProperties, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus) { ID = "btnUnlistPackage" };
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_PullPackage, package.Feed.FeedId))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Ruby.PullToProGet) { ID = "btnPullToProGet" };
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsableDebianPackageInfo package)
        {
            // amd64 and "all" packages need no extra dpkg architecture. For arm64 this becomes
            // "sudo dpkg --add-architecture arm64". The comparison is case-sensitive.
            var addArchitecture = package.Architecture == "amd64" || package.Architecture == "all"
                ? string.Empty
                : "sudo dpkg --add-architecture " + HttpUtility.HtmlEncode(package.Architecture);
            var pkgVersion = package.Version.ToString();

            // As in the Debian2 factory, each instruction is a fresh object, so mutating it here
            // is local to this enumeration.
            foreach (var i in this.GetPackageInstallInstructionsByFeed(package.Feed))
            {
                // For libfoo on arm64 at version 1.0, the built-in template yields the dpkg line
                // followed by sudo apt install "libfoo:arm64=1.0". For amd64 the first placeholder
                // line is left empty.
                i.Instruction = i.Instruction
                    .Replace("$PackageName", HttpUtility.HtmlEncode(package.RawName))
                    .Replace("$PackageArchitecture", HttpUtility.HtmlEncode(package.Architecture))
                    .Replace("$PackageVersion", pkgVersion)
                    .Replace("$AddArchitectureCommand", addArchitecture);
                yield return i;
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(DebianFeed feed)
        {
            // The template has a leading newline and trailing whitespace around the code fence,
            // kept as written.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Debian.InstallInstructions.Apt.TabTitle.ToString(),
                Instruction = "\n```\n$AddArchitectureCommand\nsudo apt update\nsudo apt install \"$PackageName:$PackageArchitecture=$PackageVersion\"\n```\n\n                "
            };

            foreach (var i in DB.Packages_GetInstallInstructions(feedId: feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = i.PackageInstallInstruction_Id.ToString(),
                    Name = i.PackageInstallInstruction_Name,
                    Instruction = i.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Synchronous usage-instruction variant for this feed type.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(DebianFeed feed)
        {
            string baseUrl(DebianFeed feed)
            {
                // Starts from SDK.BaseUrl rather than the feed's own base URL used by the Debian2
                // factory.
                var proGetUrl = SDK.BaseUrl;
                if (!new UserContext(Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser).CanPerformTask(ProGetSecuredTask.Feed_Download, feed.FeedId))
                    proGetUrl = proGetUrl?.Replace("//", "//" + (WebUserContext.IsAnonymous ? "<user>" : Uri.EscapeDataString(WebUserContext.UserInfo.Name)) + ":<password>@");
                return "deb " + proGetUrl + " " + feed.FeedName;
            }

            yield return new FeedUsageInstruction
            {
                Id = "Integrate with apt",
                Name = "Integrate with apt",
                Instruction = $"""
To add the **{feed.FeedName}** repository, use the following command:

```
echo "{baseUrl(feed)}" | sudo tee "/etc/apt/sources.list.d/proget-{feed.FeedName.ToLowerInvariant()}.list"
```

See our {feed.DocsUrl()} documentation for more information.
"""
            };

            // Stored custom instructions are appended after the generated block, without
            // substitution.
            foreach (var fui in DB.FeedUsageInstructions_GetUsageInstructions(feedId: feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = fui.FeedUsageInstruction_Id.ToString(),
                    Name = fui.FeedUsageInstruction_Name,
                    Instruction = fui.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private abstract partial class FeedUrlFactory<TFeed, TPackageInfo> : IFeedUrlFactory
        where TFeed : Feed
        where TPackageInfo : BrowsablePackageInfo
    {
        /// <summary>
        /// Typed members that each derived factory implements for its own feed and package types.
        /// </summary>
        public abstract IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(TPackageInfo package);
        public abstract IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(TFeed feed);
        /// <summary>
        /// These explicit interface members cast to the derived types, so the interface accepts
        /// only feeds and packages matching the factory.
        /// </summary>
        IEnumerable<PackageInstallInstructions> IFeedUrlFactory.GetPackageInstallInstructions(BrowsablePackageInfo package) => this.GetPackageInstallInstructions((TPackageInfo)package);
        IEnumerable<PackageInstallInstructions> IFeedUrlFactory.GetPackageInstallInstructionsByFeed(Feed feed) => this.GetPackageInstallInstructionsByFeed((TFeed)feed);
        /// <summary>
        /// The interface's async usage call goes to the typed async method with the same
        /// cancellation token.
        /// </summary>
        IAsyncEnumerable<FeedUsageInstruction> IFeedUrlFactory.GetFeedUsageInstructionsAsync(Feed feed, CancellationToken cancellationToken) => GetFeedUsageInstructionsAsync((TFeed)feed, cancellationToken);
        /// <summary>
        /// Adding a file is forwarded through the same cast to the typed GetAddFileLink.
        /// </summary>
        ModalHyperLink IFeedUrlFactory.GetAddFileLink(BrowsablePackageInfo package) => GetAddFileLink((TPackageInfo)package);
    }
}
