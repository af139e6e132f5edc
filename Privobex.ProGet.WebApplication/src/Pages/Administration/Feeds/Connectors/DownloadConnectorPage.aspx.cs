/*
 * Declares the modal page for downloading packages from a connector. It is reached with a
 * ConnectorId query string argument and needs both the connector management right and the package
 * pull right.
 */
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [PageTitle("Download Packages from Connector")]
    [ModalPage, CanonicalUrl("/administration/feeds/connectors/download-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [SecuredTaskRequired(SecuredTask.Feeds_PullPackage)]
    internal sealed class DownloadConnectorPage : ProGetPageBase, IScopedByFeed
    {
        private const int PackageCountWarning = 1000;

        /// <summary>
        /// Returns null because the page is keyed by connector rather than by feed, so it reports
        /// no feed scope.
        /// </summary>
        int? IScopedByFeed.FeedId => null;

        [QueryStringArgument]
        public int ConnectorId { get; set; }

        /// <summary>
        /// Builds the page URL with the connector id as its only argument.
        /// </summary>
        public static string BuildUrl(int connectorId) => BuildBaseUrl<DownloadConnectorPage>(Arg("ConnectorId", connectorId));
    }
}
