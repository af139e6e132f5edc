/*
 * Builds the action links and instruction text shown on package pages for NuGet, pub and PyPI
 * feeds. For each package, a factory yields a lazy async sequence of link controls: a download
 * control first, then extra links chosen by feed settings, by whether the package is local or
 * cached, and by the current user's permission for each task. The pub factory also supplies
 * install and feed-usage instructions: built-in entries come first and custom rows read from the
 * database follow. Package-specific instructions are made by filling placeholders in the
 * feed-level templates. The sequences are lazy, so permission checks and database reads run only
 * as the caller enumerates.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Pub.Packages;
using Privobex.ProGet.WebApplication.Pages.Pypi.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class NuGetUrlFactory : FeedUrlFactory<NuGetFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Links come out in a fixed order: download, symbol links, delete, set status, repackage,
        /// then pull. Each later link appears only when its own feed, package and permission
        /// conditions hold.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Each segment is escaped separately, so a name containing "/" or spaces stays a
            // single path segment. The same normalized version string is reused below for the
            // symbol lookup and the delete and repackage URLs.
            var packageBaseUrl = $@"/nuget/{Uri.EscapeDataString(package.Feed.FeedName)}/package/{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";

            // The control is held in a variable rather than yielded directly because the
            // with-symbols link below depends on whether it came back as a BlockedA.
            var downloadLink = await GetDownloadControlAsync(package, packageBaseUrl, Localization.FeedUrlProvider.NuGet.DownloadPackage);
            yield return downloadLink;

            // special case for when symbols server is enabled
            var nugetFeed = (NuGetFeed)package.Feed;
            // All four conditions must hold: an API-key symbol mode, the symbol server on, symbol
            // stripping on, and a download that is not blocked. A blocked package therefore gets
            // no second download link through the symbols query.
            if (nugetFeed.SymbolServerSupport is SymbolServerSupport.ApiKey or SymbolServerSupport.ApiKeyOrAuthenticated
                && nugetFeed.SymbolServerEnabled
                && nugetFeed.StripSymbolFiles
                && downloadLink is not BlockedA)
            {
                // Same package URL as the plain download, with the includeSymbols=y query added.
                yield return new A(Localization.FeedUrlProvider.NuGet.DownloadWithSymbols)
                {
                    Href = packageBaseUrl + "?includeSymbols=y",
                };
            }

            // ApiKeyOrAuthenticated appears in both checks, so in that mode a package can get both
            // the with-symbols link and the symbol-package link.
            if (nugetFeed.SymbolServerSupport is SymbolServerSupport.ConventionBased or SymbolServerSupport.ApiKeyOrAuthenticated)
            {
                // A null result means no stored symbol package, and the link is skipped.
                var symbolPackages = DB.NuGet_GetSymbolPackage(package.Feed.FeedId, package.Id.Name, package.Version.ToNormalizedUniqueString());
                if (symbolPackages is not null)
                {
                    // The handler URL comes from Ajax.GetUrl. The feed id is numeric, and the name
                    // and version are escaped because they go into a query string.
                    yield return new A("Download Symbol Package") { Href = $"{Ajax.GetUrl(DownloadNuGetSymbolPackage)}?feedId={package.Feed.FeedId}&packageId={Uri.EscapeDataString(package.Name)}&packageVersion={Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}" };
                }
            }

            // Evaluated once and reused by both the repackage and pull checks.
            var userCanAddPackage = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddPackage, package.Feed.FeedId);

            // Both local and cached packages can be deleted; the label switches to the
            // cached-package wording when IsCached is true. The group argument is null here.
            if ((package.IsCached || package.IsLocal) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, null, package.Name, package.Version.ToNormalizedUniqueString()), package.IsCached ? Localization.FeedUrlProvider.NuGet.DeleteCachedPackage : Localization.FeedUrlProvider.NuGet.DeletePackage)
                {
                    ID = "btnDelete"
                };
            }
            // Status can be set only on local packages, never on remote or cached-only ones.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.SetPackageStatus, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                {
                    ID = "btnUnlistPackage"
                };
            }

            // Repackaging needs both add and delete permission, and only a local package that is
            // not cached qualifies.
            if (userCanAddPackage && package.IsLocal && !package.IsCached && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(RepackagePage.BuildUrl(package.Feed.FeedId, null, package.Name, package.Version.ToNormalizedUniqueString()), Localization.FeedUrlProvider.NuGet.RePackage)
                {
                    ID = "btnRepackage"
                };
            }

            // Pulling applies only to packages not already local and needs both add and pull
            // permission.
            if (userCanAddPackage && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackage, package.Feed.FeedId) && !package.IsLocal)
            {
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
            }
        }
    }

    /// <summary>
    /// Pub counterpart of the NuGet factory, with no symbol links. It also builds install and
    /// feed-usage instructions from built-in templates plus custom database rows.
    /// </summary>
    private sealed class PubUrlFactory : FeedUrlFactory<PubFeed, BrowsablePackageInfo>
    {
        public override ModalHyperLink GetAddPackageLink(PubFeed feed)
        {
            return new ModalHyperLink(AddPubPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Debian.AddPackage);
        }

        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Points straight at the version's .tar.gz archive. Name and version are escaped as
            // separate segments.
            var packageBaseUrl = $@"/pub/{Uri.EscapeDataString(package.Feed.FeedName)}/packages/{Uri.EscapeDataString(package.Name)}/versions/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}.tar.gz";
            // Yielded directly because no later pub link depends on whether the download is
            // blocked.
            yield return await GetDownloadControlAsync(package, packageBaseUrl, Localization.FeedUrlProvider.NuGet.DownloadPackage);

            if ((package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, package.Feed.FeedId))
            {
                // Unlike the NuGet path, this passes the package's group and Version.ToString()
                // instead of null and the normalized string.
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Debian.DeletePackage)
                {
                    ID = "btnDelete"
                };
            }
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.SetPackageStatus, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                {
                    ID = "btnUnlistPackage"
                };
            }
            // Pub pull needs only the pull permission, not add permission as well.
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackage, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Ruby.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
            }
        }

        /// <summary>
        /// Fills the feed-level templates with this package's values. For example, name "http" and
        /// version "1.2.0" turn "^$PackageVersion" into "^1.2.0" and "$PackageName:" into "http:".
        /// The name is HTML-encoded but the version is not. Custom database instructions go through
        /// the same substitution.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            var pkgVersion = package.Version.ToString();

            foreach (var inst in GetPackageInstallInstructionsByFeed((PubFeed)package.Feed))
            {
                // The null-forgiving operator asserts Instruction is set. Both placeholders are
                // replaced wherever they occur in the text.
                inst.Instruction = inst.Instruction!
                    .Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "")
                    .Replace("$PackageVersion", pkgVersion);

                yield return inst;
            }
        }

        /// <summary>
        /// Two built-in entries come first, then every custom row for the feed, marked IsCustom
        /// with its database id as a string.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(PubFeed feed)
        {
            // The $$ raw string keeps single braces literal, so the JSON in the command stays
            // intact, while {{...}} inserts the feed URL. $PackageName and $PackageVersion are
            // left for the substitution step.
            yield return new PackageInstallInstructions
            {
                Id = "dart pub",
                Name = "dart pub",
                Instruction = $$"""
                    Run this command to add the dependency to your `pubspec.yaml` file:

                    ```
                    dart pub add '$PackageName:{"hosted":"{{feed.ProGetBaseUrl}}","version":"^$PackageVersion"}'
                    ```
                    """
            };
            // In the YAML block, hosted and version are indented under the package name so they
            // nest beneath it.
            yield return new PackageInstallInstructions
            {
                Id = "pubspec.yaml",
                Name = "pubspec.yaml",
                Instruction = $$"""
                    Add this to the `dependencies` section of your `pubspec.yaml` file:

                    ```yaml
                    $PackageName:
                     hosted: {{feed.ProGetBaseUrl}}
                     version: ^$PackageVersion
                    ```
                    """
            };

            // Custom rows are appended after the built-ins, so built-in entries always appear
            // first.
            foreach (var inst in DB.Packages_GetInstallInstructions(feed.FeedId, null))
            {
                yield return new PackageInstallInstructions
                {
                    Id = inst.PackageInstallInstruction_Id.ToString(),
                    Name = inst.PackageInstallInstruction_Name,
                    Instruction = inst.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Yields the built-in PUB_HOSTED_URL entry, then the feed's custom usage instructions.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(PubFeed feed)
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set as pub mirror",
                Name = "Set as pub mirror",
                Instruction = $"""
                    To add the **{feed.FeedName}** repository as the default pub repository,
                    set the `PUB_HOSTED_URL` environment variable:

                    ```
                    $PUB_HOSTED_URL={feed.ProGetBaseUrl}
                    ```

                    It is not recommended to change the default repository unless your feed has
                    a connector to pub.dev.

                    See our {feed.DocsUrl()} documentation for more information.
                    """
            };

            // Custom usage rows follow the built-in entry and carry their database id as Id.
            foreach (var instr in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId, null))
            {
                yield return new FeedUsageInstruction
                {
                    Id = instr.FeedUsageInstruction_Id.ToString(),
                    Name = instr.FeedUsageInstruction_Name,
                    Instruction = instr.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

    }

    private sealed partial class PypiUrlFactory : FeedUrlFactory<PypiFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Same pattern as the pub add link, plus the fixed btnAddPackage control ID.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(PypiFeed feed)
        {
            return new ModalHyperLink(AddPypiPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Pypi.AddPackage)
            {
                ID = "btnAddPackage"
            };
        }
    }
}
