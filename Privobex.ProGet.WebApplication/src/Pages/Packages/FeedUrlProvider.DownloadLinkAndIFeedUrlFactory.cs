/*
 * Builds the download button for a package page. It picks one of three results: a plain link, a
 * warned link that still carries the URL, or a blocked control with no URL. The choice depends on
 * the package's allow indicator, the compliance analysis and the license edition. The file also
 * declares a private interface that per-feed-type URL factories in this partial class implement.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Pages.Feeds.FeedSearch;
using Privobex.ProGet.Pages.Feeds.FeedSearch.Maven;
using Privobex.ProGet.Pages.Feeds.FeedSearch.Riverside;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    public static async Task<A> GetDownloadLinkAsync(object text, string url, BrowsablePackageInfo package)
    {
        string? blockedReason;
        // The allow indicator has three states: false always blocks, true always allows and skips
        // compliance analysis, and null defers to the compliance result below.
        if (package.AllowIndicator is false)
        {
            blockedReason = "Package is configured to be always blocked.";
        }
        else if (package.AllowIndicator is true)
        {
            blockedReason = null;
        }
        else
        {
            var (complianceLevel, message) = await package.GetComplianceAnalysisAsync();
            // A non-null feed-level setting overrides the global config. A free, edge-node or
            // invalid license blocks noncompliant packages regardless of either setting.
            var blockNoncompliant = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid || !(package.Feed.Data.AllowNoncompliant_Indicator ?? ProGetConfig.Feeds.AllowNoncompliantDownloads);
            // This relies on the enum's ordering, so Noncompliant and any level ranked above it
            // block when blocking is enabled. The analysis message then becomes the reason.
            blockedReason = blockNoncompliant && complianceLevel >= ComplianceAnalysisResult.Noncompliant ? message : null;
        }

        if (blockedReason != null)
        {
            // On the free edition the control still receives the URL and only shows the reason as
            // a tooltip. Otherwise BlockedA is built without any href.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                return new WarnedA(url, text)
                {
                    ID = "btnDownload",
                    Title = Localization.FeedUrlProvider.Global.DownloadBlockedReasonFreeEdition(blockedReason).Value
                };
            }
            else
            {
                return new BlockedA(Localization.FeedUrlProvider.Global.DownloadBlocked)
                {
                    ID = "btnDownload",
                    Title = Localization.FeedUrlProvider.Global.DownloadBlockedReason(blockedReason).Value
                };
            }

        }
        else
        {
            return new A(text)
            {
                ID = "btnDownload",
                Href = url
            };
        }
    }

    /// <summary>
    /// The members return modal links, package links and install or usage instructions for one
    /// package or one feed. GetAddFileLink may return null.
    /// </summary>
    private interface IFeedUrlFactory
    {
        ModalHyperLink GetAddPackageLink(Feed feed);
        IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, CancellationToken cancellationToken);
        IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package);
        IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(Feed feed);
        IAsyncEnumerable<FeedUsageInstruction> GetFeedUsageInstructionsAsync(Feed feed,  CancellationToken cancellationToken);
        ModalHyperLink? GetAddFileLink(BrowsablePackageInfo package);
    }
}
