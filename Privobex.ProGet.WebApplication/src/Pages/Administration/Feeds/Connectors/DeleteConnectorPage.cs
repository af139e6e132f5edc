/*
 * Shows a modal confirmation for deleting one connector, picked by the ConnectorId query-string
 * value. Before rendering, it loads the connector through a stored procedure and stops with an
 * exception if none matches. The confirm button posts back to the page. Its handler deletes the
 * row, invalidates the package context for the connector's feed, and then closes the modal.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data.StoredProcs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    /// <summary>
    /// These attributes make the page open as a modal and limit it to users who may manage
    /// connectors.
    /// </summary>
    [CanonicalUrl("/administration/feeds/connectors/delete-connector")]
    [ModalPage]
    [PageTitle("Delete Connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class DeleteConnectorPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        /// <summary>
        /// Puts the id into the ConnectorId query-string argument, which the property below binds
        /// to.
        /// </summary>
        public static string BuildUrl(int connectorId)
        {
            return BuildBaseUrl<DeleteConnectorPage>(
                Arg("ConnectorId", connectorId)
            );
        }

        [QueryStringArgument]
        public int ConnectorId { get; set; }

        protected override void CreateChildControls()
        {
            // FirstOrDefault returns null when the procedure returns no rows, which is the case
            // the check below handles.
            var connector = StoredProcs.Connectors_GetConnector(this.ConnectorId)
                .ExecuteDataTable()
                .AsStrongTyped<Connectors_Extended>()
                .FirstOrDefault();

            if (connector == null)
                throw new InvalidOperationException(this.ConnectorId + " is not a valid connector.");

            this.AdditionalHeadContent.Add(
                new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }")
            );

            var deleteButton = new PostBackButtonLink
            {
                InnerText = "Yes, delete connector"
            };
            // The handler captures the connector loaded above, so on a postback it uses the
            // Feed_Name read while the controls were built.
            deleteButton.Click += (s, e) =>
            {
                StoredProcs.Connectors_DeleteConnector(this.ConnectorId).ExecuteNonQuery();
                // Invalidation runs only after the delete, so the feed's cached package context is
                // not rebuilt from the deleted connector.
                PackageContext.Invalidate(connector.Feed_Name);
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new P()
                        {
                            InnerHtml = string.Format(
                                "Are you sure you want to delete <b>{0}</b>? <br /><br /> This cannot be undone.",
                                HttpUtility.HtmlEncode(connector.Connector_Name)
                            )
                        }
                    }
                },
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
