/*
 * Supplies the Helm-specific links and instruction text for feed and chart pages. Chart links
 * depend on whether a chart is cached, local (not cached) or remote. A download control comes
 * first, then delete, status and pull links, each gated by that state and by the user's rights on
 * the feed. Install instructions are produced per feed, as the built-in helm tab plus stored
 * custom ones, and the per-chart method fills their placeholders with the chart's repository, name
 * and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.Data;
using Privobex.DevOps.Packages;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Helm.Charts;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class HelmUrlFactory : FeedUrlFactory<HelmFeed, BrowsablePackageInfo>
    {
        public override ModalHyperLink GetAddPackageLink(HelmFeed feed)
        {
            // The add-chart link opens the feed's add page in a modal and carries the ID
            // btnAddPackage.
            return new ModalHyperLink(AddHelmChartPage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Helm.AddChart)
            {
                ID = "btnAddPackage"
            };
        }
        
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Cached charts use the fixed label Delete Cached Chart, and all others use the
            // localized delete text.
            object deletePackagesText = !package.IsCached ? Localization.FeedUrlProvider.Helm.DeleteChart : "Delete Cached Chart";
            var pullPackageText = Localization.FeedUrlProvider.Helm.PullToProGet;
            var setStatusText = Localization.FeedUrlProvider.NuGet.SetStatus;

            // The download path is derived from a Helm package identifier built from name, group
            // and original version string, then appended to the feed's relative API URL.
            var url = IHelmChart.GetUrlFromPurl(new PackageVersionId(new PackageNameId(FeedType.Helm, package.Name, package.Group), package.Version.OriginalString, default));

            yield return await GetDownloadControlAsync(package, package.Feed.RelativeFeedApiUrl + url, Localization.FeedUrlProvider.Helm.DownloadChart);

            // Cached takes precedence: a cached chart is neither local nor remote, so IsCached
            // true with IsLocal true gives isLocal false and isRemote false.
            var isLocal = !package.IsCached && package.IsLocal;
            var isRemote = !package.IsCached && !package.IsLocal;

            // Delete is offered for cached and local charts, never remote ones, and only with
            // DeletePackages rights.
            if (!isRemote && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(
                    DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString(), false, null),
                    deletePackagesText
                )
                {
                    ID = "btnDelete"
                };
            }

            // Status management is limited to local, uncached charts.
            if (isLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackageStatuses, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(
                    SetPackageStatusPage.BuildUrl(package),
                    setStatusText
                )
                {
                    ID = "btnUnlistPackage"
                };
            }
            
            // Pull is offered for cached and remote charts, meaning anything not local, given
            // PromoteToFeed rights.
            if (!isLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromoteToFeed, package.Feed.FeedId))
            {
                yield return new ModalHyperLink(
                    PullPackagePage.BuildUrl(package),
                    pullPackageText
                )
                {
                    ID = "btnPullToProGet"
                };
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            // Without a group, the repository is named proget and points at the feed base URL.
            // With group g, it is named g and its URL is the base URL followed directly by g, with
            // no separator added.
            var name = package.Group ?? "proget";
            var url = package.Group == null ? package.Feed.ProGetBaseUrl : package.Feed.ProGetBaseUrl + package.Group;

            // Placeholders are replaced in every instruction, custom ones included. Each
            // enumeration of the sealed feed-level iterator creates new instruction objects, so
            // editing Instruction here leaves other callers' copies untouched.
            foreach (var instruction in GetPackageInstallInstructionsByFeed((HelmFeed)package.Feed))
            {
                instruction.Instruction = instruction.Instruction
                    .Replace("$RepositoryName", name)
                    .Replace("$RepositoryUrl", url)
                    .Replace("$PackageName", package.Name)
                    .Replace("$PackageVersion", package.Version.ToNormalizedUniqueString());

                yield return instruction;
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(HelmFeed feed)
        {
            // The built-in tab holds $RepositoryName, $RepositoryUrl, $PackageName and
            // $PackageVersion, which only the per-chart method fills; callers of this method get
            // them unreplaced.
            yield return new PackageInstallInstructions
            {
                Id = "helm",
                Name = Localization.FeedUrlProvider.Helm.InstallInstructions.Helm.TabTitle.ToString(),
                Instruction = """

                              ### Add repository
                              ```
                              helm repo add $RepositoryName $RepositoryUrl
                              ```

                              *Note that local repositories are cached and you may need to run **helm repo update $RepositoryName** before installing a chart.*

                              ### Install chart
                              ```
                              helm install my-$PackageName $RepositoryName/$PackageName --version $PackageVersion
                              ```

                              *Note that **my-$PackageName** corresponds to the release name, feel free to change it to suit your needs. You can also add additional flags to the **helm install** command if you need to.*

                              """
            };

            // Custom install instructions stored for the feed follow the built-in tab, each with
            // its numeric id as text and flagged IsCustom.
            foreach (var instruction in DB.Packages_GetInstallInstructions(feed.FeedId, null))
            {
                yield return new PackageInstallInstructions()
                {
                    Id = instruction.PackageInstallInstruction_Id.ToString(),
                    Name = instruction.PackageInstallInstruction_Name,
                    Instruction = instruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(HelmFeed feed)
        {
            // The Artifact Hub section is included only when at least one connector uses the
            // Artifact Hub API; otherwise the null interpolates as empty text.
            var artifactHubNote = feed.Connectors.Any(c => c.UseArtifactHubApi)
                ? """
                  ### Artifact Hub Note
                  This feed has a connector to ArtifactHub.io, the public database for Helm repositories and their charts.

                  Charts accessed through this connector will have a prefix that indicates the Artifact Hub repository the chart comes from. For example, `prometheus-community/kube-prometheus-stack` is for a chart named `kube-prometheus-stack` in the the `prometheus-community` repository.

                  If you wish to install these charts using this feed, you'll need to also add the corresponding repository (e.g. `prometheus-community`).
                  """
                : null;

            // The feed-level command always registers the repository under the name proget, unlike
            // the per-chart text, which may use the chart's group.
            yield return new FeedUsageInstruction()
            {
                Id = "Integrate with Helm",
                Name = "Integrate with Helm",
                Instruction =
                    $"""
                    To add the **{feed.FeedName}** repository to your local list of chart repositories:
                    
                    ```
                    helm repo add proget {feed.ProGetBaseUrl}
                    ```
                    
                    Note that local repositories are cached and you may need to run **helm repo update $RepositoryName** before installing a chart.*
                    
                    See our {feed.DocsUrl()}  documentation for more information.
                    {artifactHubNote}
                    """
            };

            // Stored custom usage instructions are appended after the generated one, flagged
            // IsCustom.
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
    }
}
