/*
 * Builds the Debian-specific setup text and package links for a feed's web pages. Usage
 * instructions are one generated APT setup block followed by the custom instructions stored for
 * the feed. Package links are a download control first, then delete and status links, each gated
 * by the current user's permissions on that feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Debian.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class DebianUrlFactory : FeedUrlFactory<DebianFeed, BrowsableDebianPackageInfo>
    {
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(DebianFeed feed)
        {
            // The key URL is the feed's base URL with any trailing slash removed plus .pub, so a
            // base ending in feed/ gives feed.pub. The lowercased feed name names both the saved
            // keyring and the sources.list.d file, and the components follow the sources entry
            // separated by spaces.
            yield return new FeedUsageInstruction()
            {
                Id = "Integrate with APT",
                Name = "Integrate with APT",
                Instruction =
                    $"""

                     To add the **{feed.FeedName}** repository:

                     ```
                     wget -O "{feed.FeedName.ToLower()}.gpg" {feed.ProGetBaseUrl?.TrimEnd('/')}.pub && sudo apt-key add "{feed.FeedName.ToLower()}.gpg"

                     echo "{GetSourcesListEntry(feed)} {string.Join(" ", feed.ListComponents())}" | sudo tee /etc/apt/sources.list.d/proget-{feed.FeedName.ToLower()}.list
                     ```

                     See our {feed.DocsUrl()}  documentation for more information.

                     """
            };

            // Custom instructions from the database follow the built-in one, each carrying its
            // numeric id as text and flagged IsCustom.
            foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId, null))
            {
                yield return new FeedUsageInstruction()
                {
                    Id = instruction.FeedUsageInstruction_Id.ToString(),
                    Name = instruction.FeedUsageInstruction_Name,
                    Instruction = instruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
        
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsableDebianPackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Name and architecture each appear twice, as directory segments and inside the file
            // name: feed F, component main, package foo, arch amd64 and version 1.0 give
            // /debian-feeds/F/main/foo/amd64/foo_amd64_1.0.deb. Each value is escaped on its own,
            // so a slash inside one cannot add a path segment.
            var relativeUrl = string.Format(
                "/debian-feeds/{0}/{1}/{2}/{3}/{2}_{3}_{4}.deb",
                Uri.EscapeDataString(package.Feed.FeedName),
                Uri.EscapeDataString(package.Component),
                Uri.EscapeDataString(package.RawName),
                Uri.EscapeDataString(package.Architecture),
                Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())
            );

            yield return await GetDownloadControlAsync(package, relativeUrl, Localization.FeedUrlProvider.Debian.DownloadPackage);

            // The delete page is addressed by component, name, normalized version and
            // architecture, and is offered only with delete rights on this feed.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackage, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(
                    DeleteDebianPackagePage.BuildUrl(package.Feed.FeedId, package.Component, package.RawName, package.Version.ToNormalizedUniqueString(), package.Architecture, null),
                    Localization.FeedUrlProvider.Debian.DeletePackage
                )
                {
                    ID = "btnDelete"
                };
            }

            // Status changes are offered only for local packages.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackageStatuses, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(
                    SetPackageStatusPage.BuildUrl(package),
                    Localization.FeedUrlProvider.NuGet.SetStatus
                )
                {
                    ID = "btnUnlistPackage"
                };
            }
        }
    }
}
