/*
 * Builds the action links and instruction text for package pages of universal package feeds and
 * VSIX feeds. Each factory's GetPackageLinksAsync yields anchors in a fixed order. Download links
 * come first. Modal links follow, each gated by the current user's permissions on the package's
 * feed and by whether the package is local, cached or virtual. VsixUrlFactory also supplies the
 * add-package link, install instructions with the package name and version filled in, and feed
 * usage instructions. Each of those lists starts with one built-in entry, followed by this feed's
 * custom entries read from the database.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class UpackUrlFactory : FeedUrlFactory<UPackFeed, BrowsablePackageInfo>
    {
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // An empty or null group adds nothing, so no double slash appears. Otherwise the group
            // is inserted unescaped with a trailing slash, so its own slashes stay path
            // separators: group "tools/build", name "my pkg", version 1.0.0 gives
            // "download/tools/build/my%20pkg/1.0.0".
            string groupPath = string.IsNullOrEmpty(package.Group) ? string.Empty : package.Group + "/";

            // Name and version are escaped separately, and the version uses its normalized unique
            // form so the URL identifies exactly one version.
            string downloadUrl = $"{package.Feed.RelativeFeedApiUrl}download/{groupPath}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";
            yield return await GetDownloadControlAsync(package, downloadUrl, Localization.FeedUrlProvider.UPack.DownloadPackage);

            // The zip link uses the same path with the contentOnly=zip query added.
            string zipUrl = $"{package.Feed.RelativeFeedApiUrl}download/{groupPath}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}?contentOnly=zip";
            A zipLink = await GetDownloadControlAsync(package, zipUrl, Localization.FeedUrlProvider.UPack.DownloadZipPackage);
            // The ID is set on the anchor after it is built, so the page can find the zip button
            // by a fixed id.
            zipLink.ID = "btnDownloadAsZip";
            yield return zipLink;

            // Only virtual packages get a link to the vpack metadata, served from the
            // download-vpack endpoint instead of download.
            if (package.IsVirtual)
            {
                string vpackUrl = $"{package.Feed.RelativeFeedApiUrl}download-vpack/{groupPath}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";
                // The download attribute suggests a file name of name-version.vpack, for example
                // "app-1.2.0.vpack". The name is not escaped here.
                yield return new A(Localization.FeedUrlProvider.UPack.DownloadPackageMetadata)
                {
                    ID = "btnDownloadMetadata",
                    Attributes = {
                        ["download"] = package.Name + "-" + package.Version.ToNormalizedUniqueString() + ".vpack"
                    },
                    Href = vpackUrl
                };
            }

            // Delete needs only the DeletePackages right on this feed. The label changes when the
            // package is cached.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), package.IsCached ? Localization.FeedUrlProvider.UPack.DeleteCachedPackage : Localization.FeedUrlProvider.UPack.DeletePackage)
                {
                    ID = "btnDelete"
                };
            }

            // Status changes are offered only for local packages. The link reuses the NuGet
            // set-status text.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UnlistPackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                {
                    ID = "btnUnlistPackage"
                };
            }

            // Editing needs the OverwritePackages right and is limited to local, non-virtual
            // packages.
            if (package.IsLocal && !package.IsVirtual && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(EditUniversalPackagePage.BuildUrl(package), "Edit Package")
                {
                    ID = "btnEdit"
                };
            }

            // Repackaging needs both the promote and the delete right. It is limited to local
            // packages that are not cached.
            bool canPromote = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, package.Feed.FeedId);
            if (canPromote && package.IsLocal && !package.IsCached && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(RepackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), Localization.FeedUrlProvider.UPack.RePackage)
                {
                    ID = "btnRepackage"
                };
            }

            // The pull link is hidden only for a package that is local and not cached. Remote and
            // cached packages both show it when the user holds PullPackages.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, package.Feed.FeedId) && !(package.IsLocal && !package.IsCached))
            {
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.UPack.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
            }
        }
    }

    /// <summary>
    /// VSIX feeds get their own add-package page, a download route based on the feed name, and
    /// Visual Studio setup text.
    /// </summary>
    private sealed class VsixUrlFactory : FeedUrlFactory<VsixFeed, BrowsablePackageInfo>
    {
        public override ModalHyperLink GetAddPackageLink(VsixFeed feed)
        {
            // The add-package URL is bound to this feed's id, so the page opens for that feed.
            return new ModalHyperLink(Privobex.ProGet.WebApplication.Pages.Vsix.Packages.AddPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Vsix.AddPackage)
            {
                ID = "btnAddPackage"
            };
        }

        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The route starts with /vsix/ and the feed name rather than the feed API URL. The
            // name is escaped, but the version is inserted through its plain ToString.
            string url = $"/vsix/{package.Feed.FeedName}/downloads/{Uri.EscapeDataString(package.Name)}/{package.Version}";
            yield return await GetDownloadControlAsync(package, url, Localization.FeedUrlProvider.Vsix.DownloadPackage);

            // Unlike the universal factory, delete here also requires a local package. The cached
            // label is a literal string, not localized text.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), package.IsCached ? "Delete Cached Package" : Localization.FeedUrlProvider.Vsix.DeletePackage)
                {
                    ID = "btnDelete"
                };
            }

            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UnlistPackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                {
                    ID = "btnUnlistPackage"
                };
            }

            // Pull follows the same rule as for universal packages: hidden only for local,
            // uncached packages.
            if (!(package.IsLocal && !package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Ruby.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            // The cast throws InvalidCastException if the package's feed is not a VsixFeed. Each
            // pass builds new instruction objects, so replacing text here changes only the objects
            // yielded to this caller.
            foreach (PackageInstallInstructions pii in GetPackageInstallInstructionsByFeed((VsixFeed)package.Feed))
            {
                // Placeholders are replaced in built-in and custom text alike, for example
                // "$PackageName" becomes the package name.
                pii.Instruction = pii.Instruction.Replace("$PackageName", package.Name).Replace("$PackageVersion", package.Version.ToString());
                yield return pii;
            }
        }

        /// <summary>
        /// The localized Visual Studio entry always comes first, with its title used as both Id and
        /// Name. Database rows follow, with numeric ids and IsCustom set.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(VsixFeed feed)
        {
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.Vsix.InstallInstructions.VisualStudio.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.Vsix.InstallInstructions.VisualStudio.TabTitle.ToString(),
                Instruction = Localization.FeedUrlProvider.Vsix.InstallInstructions.VisualStudio.CommandText.ToHtmlString()
            };
            // Custom instructions are read for this feed id only. The query runs lazily, when
            // enumeration reaches this point.
            foreach (Privobex.ProGet.Data.Tables.PackageInstallInstructions instruction in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = instruction.PackageInstallInstruction_Id.ToString(),
                    Name = instruction.PackageInstallInstruction_Name,
                    Instruction = instruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(VsixFeed feed)
        {
            // The built-in setup text embeds this feed's API endpoint URL and its documentation
            // link, so it differs per feed.
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Visual Studio",
                Name = "Set Up Visual Studio",
                Instruction = $"To add a VSIX Feed to Visual Studio, an additional extension gallery will need to be added. To do this:\n1. Navigate to _Tools > Options > Environment > Extensions_\n2. Click the _Add_ button under Additional Extension Galleries\n3. Fill out the name and set the URL to {((IBrowsablePackageFeed)feed).ApiEndpointUrl}\n\nThis will allow you to install your VSIX Feed's extensions in addition to the extensions in the built-in galleries using the Manage Extensions window.\n\nSee our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information."
            };
            // Custom usage instructions come after the built-in one and are marked IsCustom, with
            // their database id as the Id.
            foreach (Privobex.ProGet.Data.Tables.FeedUsageInstructions instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new FeedUsageInstruction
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
