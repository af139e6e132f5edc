/*
 * Shows a modal dialog that asks for confirmation before deleting one connector, identified by the
 * connectorId URL argument. Building the controls loads that connector and throws if it does not
 * exist. The confirm link posts back, deletes the row, invalidates PackageContext and closes the
 * dialog, in that order.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.ProGet.WebApplication.Data;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Icons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ARGS = Privobex.ProGet.WebApplication.Pages.Administration.Connectors.DeleteConnectorHttpArgs;
namespace Privobex.ProGet.WebApplication.Pages.Administration.Connectors
{
    [Privobex.Web.PageFree.CanonicalUrl( "/administration/connectors/delete-connector" )]
    internal sealed class DeleteConnectorPage : ProGetModalPageBase
    {
		public override ResourceVersion TargetClientScriptVersion => PrivobexLibCR.Versions.jq171;
        public override IEnumerable<Type> GetArgumentTypes() { return new Type[] { typeof( ARGS.ConnectorId ) }; }
        public static String BuildUrl( Int32 connectorId ) { return DeleteConnectorPage.BuildBaseUrl<DeleteConnectorPage>( "connectorId", connectorId.ToString() ); }

        /// <summary>
        /// Read from the parsed arguments on each access. BuildUrl supplies it under the name
        /// "connectorId", matching the single argument type declared above.
        /// </summary>
        public Int32 ConnectorId { get { return this.Arguments.GetArgument<ARGS.ConnectorId>().Value; } }

        public DeleteConnectorPage()
        {
            this.Title = "Delete Connector";
        }

        protected override void CreateChildControls()
        {
            // The Click handler is attached in this same method, so the controls must be rebuilt
            // on the confirm postback, and that rebuild repeats this lookup. A connector that no
            // longer exists throws here instead of reaching the delete.
            var connector = StoredProcs.Connectors_GetConnector(ConnectorId).ExecuteDataTable().AsStrongTyped<TableDefs.Connectors.Row>().FirstOrDefault();
            if (connector == null) throw new InvalidOperationException( ConnectorId + " is not a valid connector." );

            this.AdditionalHeadContent.Add( new StyleBlock("#BodyContainer .main-content { padding-top: 10px; } .info-box { margin-bottom: 20px; } a.button { margin-right: 20px; }"));
            var deleteLink = new PostBackButtonLink()
            {
                InnerText = "Yes, Delete Connector",
                Icon = PrivobexLibIcons.F3Silk.Tick
            };
            // The delete runs first, so PackageContext is invalidated only after the row is gone.
            // The dialog is closed last, once both steps have returned.
            deleteLink.Click += ( s, e ) =>
            {
                StoredProcs.Connectors_DeleteConnector( ConnectorId ).ExecuteNonQuery();
                PackageContext.Invalidate();
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new InfoBox()
                {
                    BoxType =InfoBox.InfoBoxTypes.Warning,
                    Controls = {
                        new HtmlGenericControl() {
                            // The connector name is HTML-encoded before it goes into InnerHtml,
                            // which is written into the page without escaping.
                            TagName = "p",
                            InnerHtml = String.Format( "Are you sure you want to delete <b>{0}</b>? <br /><br /> This cannot be undone.", HttpUtility.HtmlEncode( connector.Connector_Name ) )
                        }
                    }
                },
                deleteLink,
                new CloseModalButtonLink()
            );
        }
    }
}
