/*
 * Sends notifications about feed activity to the configured notifiers, and turns package events
 * into activity objects for them. The notifier list is loaded from the database once, cached in a
 * shared field, and read by the lookup methods and by dispatch. SendPackageNotificationsAsync
 * builds a package-event activity and starts dispatching it without waiting. For package additions
 * it also dispatches one vulnerability activity per known vulnerability and, if a noncompliance
 * notifier is configured, a compliance activity. DispatchNotificationsAsync filters notifiers by
 * status, feed, validity and edition, then records each outcome through
 * DB.Notifiers_AddDispatchResultsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.Notifiers
{
    using Web = Privobex.Web;

    public static class NotifierMan
    {
        /// <summary>
        /// Shared cache of every notifier row, inactive ones included; all reads in this class go
        /// through its Value, so InvalidateCache must be called after notifiers change.
        /// </summary>
        private static readonly LazyCached<IList<Notifiers_Extended>> notifiers = new(DB.Notifiers_GetNotifiers);

        public static void InvalidateCache()
        {
            notifiers.Invalidate();
        }
        public static IEnumerable<Notifiers_Extended> GetAllNotifiers(bool includeInactive)
        {
            return notifiers.Value.Where(n => includeInactive || n.Active_Indicator);
        }
        public static IEnumerable<Notifiers_Extended> GetNotifiers(int? feedId, bool includeInactive)
        {
            // A null feedId returns every notifier. A value such as 5 keeps only rows whose
            // Feed_Id is 5, so rows with a null Feed_Id are left out here, although dispatch
            // treats them as matching any feed.
            return GetAllNotifiers(includeInactive).Where(n => feedId == null || feedId == n.Feed_Id);
        }

        /// <summary>
        /// Dispatches the specified activity to all notifiers that handle it.
        /// </summary>
        public async static Task DispatchNotificationsAsync(IActivity activity, CancellationToken cancellationToken = default)
        {
            // On the free edition, an edge node or invalid licensing, nothing is dispatched or
            // recorded.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                return;

#pragma warning disable CA1031 // Do not catch general exception types
            foreach (var notification in notifiers.Value)
            {
                // Cancellation is only checked between notifiers; a dispatch already started gets
                // no token.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Skips inactive rows, rows bound to a different feed and rows whose stored
                // configuration did not load. Example: a row with Feed_Id 3 is skipped for an
                // activity from feed 7, while a row with a null Feed_Id is kept.
                if (!notification.Active_Indicator || (notification.Feed_Id != null && activity.FeedId != notification.Feed_Id) || !notification.Notifier_Configuration.IsValid)
                    continue;

                var notifier = notification.Notifier_Configuration.Value;
                activity = notifier.PreProcessActivity(activity);
                if (!notifier.HandlesActivity(activity))
                    continue;

                // A notifier set up with both an email recipient and a webhook template is skipped
                // entirely unless the edition is Enterprise.
                if (notifier.EmailTo != null && notifier.WebhookTemplate != null && !LicensingInformation.IsEnterpriseEdition)
                {
                    // can't use multiple services without Enterprise
                    continue;
                }

                // Taken before the dispatch, so the stored time marks when the attempt began, not
                // when it ended.
                DateTime utcNow = DateTime.UtcNow;

                try
                {
                    // Each notifier is awaited in turn, so a slow one delays those after it in the
                    // list.
                    var result = await notifier.DispatchNotificationAsync(new ActivityDispatchContext(notification, activity));
                    // NotDispatched records nothing for this notifier; later notifiers are still
                    // tried for this activity.
                    if (result == NotificationDispatchResults.NotDispatched)
                        continue;

                    // Success is stored with the code "S" and its details text, if any, as UTF-8
                    // bytes.
                    if (result == NotificationDispatchResults.Success)
                    {
                        await DB.Notifiers_AddDispatchResultsAsync(
                            notification.Notifier_Id,
                            utcNow,
                            "S",
                            result.DetailsText == null ? null : PrivobexLib.UTF8Encoding.GetBytes(result.DetailsText)
                        ).ConfigureAwait(false);
                    }
                    else if (result.ResultCode != null)
                    {
                        // Any other result is stored under its own code; a result with a null
                        // ResultCode is not recorded.
                        await DB.Notifiers_AddDispatchResultsAsync(
                            notification.Notifier_Id,
                            utcNow,
                            result.ResultCode,
                            result.DetailsText == null ? null : PrivobexLib.UTF8Encoding.GetBytes(result.DetailsText)
                        ).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from dispatch is stored as "F" with the full exception text,
                    // and the loop moves on to the next notifier.
                    await DB.Notifiers_AddDispatchResultsAsync(
                        notification.Notifier_Id,
                        utcNow,
                        "F",
                        PrivobexLib.UTF8Encoding.GetBytes(ex.ToString())
                    ).ConfigureAwait(false);
                }
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Sends event notifications for a package-related event.
        /// </summary>
        public static async Task SendPackageNotificationsAsync(this IPackageFeed feed, IPackageMetadata package, string eventName, CancellationToken cancellationToken)
        {
            // The user name comes from the current user context, but a non-empty "dbctx-override"
            // item in the current HTTP context replaces it.
            var userName = UserContext.Current?.UserInfo?.Name;
            if (Web.AhHttpContext.Current != null)
            {
                var overrideUserName = Web.AhHttpContext.Current.Items["dbctx-override"]?.ToString();
                if (!string.IsNullOrEmpty(overrideUserName))
                    userName = overrideUserName;
            }

            // Not awaited: this dispatch runs alongside the rest of the method, and its outcome
            // appears only in the recorded dispatch results.
            _ = NotifierMan.DispatchNotificationsAsync(new StandardPackageEventActivity(feed.FeedId, eventName, package, userName), cancellationToken);

            if (eventName == "PKGADD")
            {
                // Each vulnerability found for the package's PUrl is dispatched as its own
                // activity, also without waiting.
                foreach (var vuln in VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(package.PUrl))
                {
                    _ = DispatchNotificationsAsync(new StandardPackageVulnerabilityActivity(vuln, package, feed.FeedId), cancellationToken);
                }

                // Compliance analysis is costly, so it runs only when at least one loaded
                // configuration is a NonCompliantPackageNotifier. The check reads the unfiltered
                // cache, so an inactive one also counts.
                if (notifiers.Value.Any(n => n.Notifier_Configuration.IsValid && n.Notifier_Configuration.Value is NonCompliantPackageNotifier))
                {
                    var complianceResult = await PackageAnalyzer.AnalyzePackageAsync(feed, package, cancellationToken);
                    // A null report or any result other than Noncompliant sends nothing.
                    if (complianceResult?.Result == ComplianceAnalysisResult.Noncompliant)
                    {
                        SendNoncompliantPackageNotificationsAsync(feed, package, complianceResult, cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Sends notifications for a noncompliant package.
        /// </summary>
        public static Task SendNoncompliantPackageNotificationsAsync(this IPackageFeed feed, IPackageMetadata package, PackageAnalysisReport complianceResult, CancellationToken cancellationToken)
        {
            return DispatchNotificationsAsync(new NoncompliantPackageActivity(feed.FeedId, package, complianceResult), cancellationToken);
        }

        /// <summary>
        /// Adapts a vulnerability, package and feed to the activity interfaces through explicit
        /// implementations, so the values are reachable only through those interfaces.
        /// </summary>
        private sealed class StandardPackageVulnerabilityActivity : IVulnerabilityActivity
        {
            private readonly PgvdVulnerability vuln;
            private readonly IPackageMetadata package;
            private readonly int feedId;

            public StandardPackageVulnerabilityActivity(PgvdVulnerability vuln, IPackageMetadata package, int feedId)
            {
                this.vuln = vuln;
                this.package = package;
                this.feedId = feedId;
            }

            PgvdVulnerability IVulnerabilityActivity.Vulnerability => this.vuln;
            FeedId? IActivity.FeedId => feedId;
            IPackageMetadata IPackageActivity.PackageMetadata => this.package;
        }
        private sealed class StandardPackageEventActivity : IPackageActivity, IEventActivity
        {
            private readonly FeedId feedId;
            private readonly string eventCode;
            private readonly IPackageMetadata info;
            private readonly string userName;

            public StandardPackageEventActivity(FeedId feedId, string eventCode, IPackageMetadata info, string userName)
            {
                this.feedId = feedId;
                this.eventCode = eventCode;
                this.info = info;
                this.userName = userName;
            }

            string IEventActivity.UserName => this.userName;
            string IEventActivity.EventCode => this.eventCode;
            /// <summary>
            /// Package events carry no extra details, so this is always the empty dictionary.
            /// </summary>
            IReadOnlyDictionary<string, string> IEventActivity.EventDetails => ImmutableDictionary<string, string>.Empty;
            FeedId? IActivity.FeedId => this.feedId;
            IPackageMetadata IPackageActivity.PackageMetadata => this.info;
        }
        private sealed class NoncompliantPackageActivity : IPackageComplianceActivity
        {
            private readonly FeedId feedId;
            private readonly IPackageMetadata info;
            private readonly PackageAnalysisReport complianceResult;

            public NoncompliantPackageActivity(FeedId feedId, IPackageMetadata info, PackageAnalysisReport complianceResult)
            {
                this.feedId = feedId;
                this.info = info;
                this.complianceResult = complianceResult;
            }

            /// <summary>
            /// A null report yields null for both the result and the details.
            /// </summary>
            string IPackageComplianceActivity.ComplianceResult => complianceResult?.Result.ToString();
            string IPackageComplianceActivity.ComplianceDetails => complianceResult?.ResultDetails;
            IPackageMetadata IPackageActivity.PackageMetadata => this.info;
            FeedId? IActivity.FeedId => this.feedId;
        }
    }
}
